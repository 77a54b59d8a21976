/*
 * Declares an empty sealed exception type that adds no members.
 */
using System;

sealed class LauncherRestartException : Exception {}
