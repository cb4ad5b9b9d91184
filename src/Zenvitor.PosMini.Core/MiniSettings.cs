/*
 * Holds the Mini till's settings with their defaults; Validate, run after loading, first refills
 * null collections and then checks and repairs the values. Some problems are corrected in place,
 * such as the theme, missing shortcuts, unsupported features, the line permission document id and
 * the quick amounts. Others throw InvalidDataException: the schema version, the search order,
 * duplicate shortcuts and PLU positions or decimals. Because the checks run in order, corrections
 * made before a throw stay applied. Each static Default method builds a new collection, so
 * settings objects do not share mutable lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenvitor.PosMini.Core;

/// <summary>Configuração do Zenvitor Mini.</summary>
public sealed class MiniSettings
{
    /// <summary>
    /// Validate rejects any other value.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public PosThemeMode ThemeMode { get; set; } = PosThemeMode.Light;
    /// <summary>
    /// When false, MiniSaleService starts each new sale on the final consumer. When true, adding an
    /// item or closing a sale throws until a customer with a positive id is set.
    /// </summary>
    public bool CustomerRequired { get; set; } = false;
    public bool CashWithdrawalRequiresSupervisor { get; set; } = true;
    /// <summary>
    /// Negative defaults; Validate restores -102 when LinePermissionDocumentId is 0.
    /// </summary>
    public int CashWithdrawalDocumentId { get; set; } = -100;
    public List<decimal> CashWithdrawalQuickAmounts { get; set; } = DefaultCashWithdrawalQuickAmounts();
    public int LinePermissionDocumentId { get; set; } = -102;
    /// <summary>
    /// With the default mode, a repeated product adds to its existing untouched line, and that line
    /// is moved to the end of the sale.
    /// </summary>
    public RepeatedProductMode RepeatedProductMode { get; set; } = RepeatedProductMode.AggregateAndMoveToEnd;
    public bool AutoAddSinglePartialResult { get; set; }
    public List<ProductSearchField> SearchFields { get; set; } = DefaultSearchFields();
    public Dictionary<string, string> Shortcuts { get; set; } = DefaultShortcuts();
    /// <summary>
    /// Defaults to every supported feature. Validate narrows any saved set back to that same set.
    /// </summary>
    public HashSet<MiniFeature> ActiveFeatures { get; set; } = SupportedFeatures();
    public PluBarcodeSettings Plu { get; set; } = new();
    public bool PrintAuthorizationTicket { get; set; }
    public CashDrawerSettings CashDrawer { get; set; } = new();

    /// <summary>
    /// Returns a new list on every call, so callers may change it freely.
    /// </summary>
    public static List<decimal> DefaultCashWithdrawalQuickAmounts() =>
        new() { 500m, 1000m, 2000m, 5000m, 10000m };

    public static List<ProductSearchField> DefaultSearchFields() =>
        new() { ProductSearchField.Barcode, ProductSearchField.InternalCode, ProductSearchField.Reference, ProductSearchField.Description };

    /// <summary>
    /// The default map matches action names ignoring case, so "search" finds the "Search" entry.
    /// </summary>
    public static Dictionary<string, string> DefaultShortcuts() => new(StringComparer.OrdinalIgnoreCase)
    {
        ["Search"] = "F4",
        ["Customer"] = "F7",
        ["Quantity"] = "F2",
        ["QuantityInput"] = "Shift+F2",
        ["Remove"] = "Delete",
        ["Discount"] = "F10",
        ["CloseSale"] = "End",
        ["CashDrawer"] = "F12",
        ["CashWithdrawal"] = "Ctrl+W",
        ["Calculator"] = "Ctrl+L",
        ["SuspendSale"] = "F8",
        ["ResumeSale"] = "F9",
        ["UnitPrice"] = "F3",
        ["PriceInput"] = "Shift+F3",
        ["PriceUnit"] = "Ctrl+U",
        ["TaxRate"] = "Ctrl+I",
        ["Scale"] = "Ctrl+B",
        ["Promotions"] = "Ctrl+P",
        ["Participation"] = "Ctrl+K"
    };

    public static HashSet<MiniFeature> SupportedFeatures() => new()
    {
        MiniFeature.Discount, MiniFeature.ChangeQuantity, MiniFeature.RemoveProduct, MiniFeature.Search,
        MiniFeature.Calculator, MiniFeature.CashWithdrawal, MiniFeature.SupervisorAuthorization, MiniFeature.SuspendedSales, MiniFeature.Scale,
        MiniFeature.ChangeUnitPrice, MiniFeature.ChangeTaxRate, MiniFeature.Promotions, MiniFeature.Plu, MiniFeature.Participation
    };

    public void Validate()
    {
        // Fills collections left null by deserialization before the checks below read them.
        SearchFields ??= DefaultSearchFields();
        Shortcuts ??= DefaultShortcuts();
        ActiveFeatures ??= SupportedFeatures();
        CashWithdrawalQuickAmounts ??= DefaultCashWithdrawalQuickAmounts();
        Plu ??= new PluBarcodeSettings();
        CashDrawer ??= new CashDrawerSettings();
        // A numeric theme value that names no defined mode is reset to Light rather than rejected.
        if (!Enum.IsDefined(typeof(PosThemeMode), ThemeMode)) ThemeMode = PosThemeMode.Light;
        if (SchemaVersion != CurrentSchemaVersion)
            throw new System.IO.InvalidDataException($"Versão de configuração não suportada: {SchemaVersion}.");
        // Rejects an empty order and repeats, for example {Barcode, Barcode}.
        if (SearchFields.Count == 0 || SearchFields.Distinct().Count() != SearchFields.Count)
            throw new System.IO.InvalidDataException("A ordem de pesquisa deve conter campos únicos.");
        if (SearchFields.Any(field => !Enum.IsDefined(typeof(ProductSearchField), field)))
            throw new System.IO.InvalidDataException("A ordem de pesquisa contém um campo não suportado.");
        // Adds shortcuts missing from saved settings. A default key already bound to another
        // action is left blank to avoid a clash.
        foreach (var shortcut in DefaultShortcuts())
        {
            // Existing entries are kept as they are, even when blank.
            if (Shortcuts.ContainsKey(shortcut.Key)) continue;
            // For example, if a saved file binds "F4" to Customer and has no Search entry, Search
            // is added with an empty key instead of "F4".
            var alreadyUsed = Shortcuts.Values.Any(value => string.Equals(value?.Trim(), shortcut.Value, StringComparison.OrdinalIgnoreCase));
            Shortcuts[shortcut.Key] = alreadyUsed ? string.Empty : shortcut.Value;
        }
        // Blank shortcuts are unassigned and may repeat; non-blank ones must be unique ignoring
        // case and surrounding spaces.
        var configuredShortcuts = Shortcuts.Values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim().ToUpperInvariant())
            .ToList();
        // The comparison ignores case and outer spaces, so " ctrl+w" and "Ctrl+W" count as the
        // same shortcut.
        if (configuredShortcuts.Count != configuredShortcuts.Distinct(StringComparer.OrdinalIgnoreCase).Count())
            throw new System.IO.InvalidDataException("Não é permitido atribuir o mesmo atalho a mais de uma operação.");
        // Drops features not in the supported set.
        ActiveFeatures.IntersectWith(SupportedFeatures());
        // Only zero is replaced; any other value is kept, negative values included.
        if (LinePermissionDocumentId == 0) LinePermissionDocumentId = -102;
        // Keeps up to five distinct positive amounts in their order, e.g. {0,500,500,200} gives
        // {500,200}; defaults when none remain.
        CashWithdrawalQuickAmounts = CashWithdrawalQuickAmounts
            .Where(value => value > 0m)
            .Distinct()
            .Take(5)
            .ToList();
        // Falls back to the defaults when filtering leaves nothing, for example when every saved
        // amount is zero or negative.
        if (CashWithdrawalQuickAmounts.Count == 0)
            CashWithdrawalQuickAmounts = DefaultCashWithdrawalQuickAmounts();
        // Only the start positions and lengths are checked, not that they fit inside a barcode.
        if (Plu.ProductCodeStart < 0 || Plu.ProductCodeLength <= 0 || Plu.ValueStart < 0 || Plu.ValueLength <= 0)
            throw new System.IO.InvalidDataException("As posições do código PLU não são válidas.");
        // The range is inclusive, so both 0 and 6 are accepted.
        if (Plu.DecimalPlaces is < 0 or > 6)
            throw new System.IO.InvalidDataException("As casas decimais do PLU devem estar entre 0 e 6.");
        // Prefixes are required only while PLU is enabled. They are counted through PrefixSet, so
        // entries containing non-digits do not satisfy this check.
        if (Plu.Enabled && Plu.PrefixSet().Count == 0)
            throw new System.IO.InvalidDataException("Indique pelo menos um prefixo PLU.");
    }

    /// <summary>
    /// Replaces the whole map, discarding custom bindings and any action names that are not among
    /// the defaults.
    /// </summary>
    public void RestoreDefaultShortcuts() => Shortcuts = DefaultShortcuts();
}
