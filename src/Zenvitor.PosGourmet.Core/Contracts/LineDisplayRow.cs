namespace Zenvitor.PosGourmet.Core.Contracts;

/// <summary>One row of text on the customer-facing line display.</summary>
public sealed record LineDisplayRow(string Text);
