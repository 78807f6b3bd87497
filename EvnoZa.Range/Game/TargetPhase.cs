/*
 * Five target phases with default values 0 to 4, so default(TargetPhase) is Rising and Dead is 4.
 */
using System;

namespace EvnoZa.Range.Game;

public enum TargetPhase { Rising, Lingering, HitFold, Hiding, Dead }
