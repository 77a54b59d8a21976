using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Web.Script.Serialization;

/// <summary>
/// Declares no members, so only its type distinguishes it when caught.
/// </summary>
sealed class LauncherRestartException : Exception {}
