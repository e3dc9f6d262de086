/*
 * Declares two immutable records for icon content: a positioned text run, and a graphic made of
 * shapes with its own intrinsic size.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.UI;

public sealed record ClientIconTextRun(string Text, double X, double BaselineY, double FontSize);
/// <summary>
/// Record equality compares the Shapes list by reference, not by its elements.
/// </summary>
public sealed record ClientIconGraphic(IReadOnlyList<ClientIconShape> Shapes, double IntrinsicWidth, double IntrinsicHeight);
