/*
 * Three difficulty levels with default values Easy 0, Medium 1 and Hard 2, so default(Difficulty)
 * is Easy.
 */
using System;

namespace EvnoZa.Range;

public enum Difficulty { Easy, Medium, Hard }
