/*
 * Four roles with no explicit values, so Required, the first, is the default.
 */
namespace DayZHygiene.Core
{
    public enum DevBuilderModRole
    {
        Required,

        BuilderSession,

        ServerDeploy,

        EditorOnly,
    }
}
