/*
 * Three immutable positional records with value-based equality; they only hold data and define no
 * behavior of their own.
 */
using System;

namespace Zenvitor.PosMini.WinForms;
internal sealed record PharmacyProductField(string Name, string Title, Type Type, int Size, bool Nullable, bool Editable, string Section);
internal sealed record PharmacyRelatedTable(string Name, string Title, string Key, bool ById);
internal sealed record PharmacyFieldChoice(int Id, string Name);
