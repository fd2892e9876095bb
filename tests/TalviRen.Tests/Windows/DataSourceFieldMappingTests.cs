/*
 * Checks the field-renaming round trip used when a label's data source is reconnected. Bindings
 * are captured from every object and grouped by field name into a usage map. They are then
 * rewritten through an old-to-new name map and finally put back from the same captured snapshots.
 * The snapshots are taken before ApplyMappings, so they still hold the original bindings that
 * RestoreBindings puts back.
 */
using TalviRen.App.Services.Data;
using TalviRen.Core.Documents;
using TalviRen.Core.Models;
using Xunit;

namespace TalviRen.Tests.Windows;

public class DataSourceFieldMappingTests
{
    [Fact]
    public void MapFields_RenamesFieldAndExpressionBindings_AndRestoreUndoesIt()
    {
        // The field name is lowercase, yet it is found under "SKU" and renamed by the "Sku"
        // mapping key, so field names match without regard to case.
        var sku = new TextObject
        {
            Name = "Sku",
            DataBinding = new ObjectValueBinding { SourceKind = ValueSourceKind.Field, FieldName = "sku" }
        };
        // Braces in the expression name fields, with any format after the colon; the {#Counter}
        // token is not a field, which is why the usage map ends with four entries.
        var price = new TextObject
        {
            Name = "Price",
            DataBinding = new ObjectValueBinding { SourceKind = ValueSourceKind.Expression, Expression = "{Price:N2} {Sku} {#Counter}" }
        };
        // Both the main binding and the GS1 element binding are collected, so this one barcode
        // contributes two field names.
        var barcode = new BarcodeObject
        {
            Name = "Code",
            DataBinding = new ObjectValueBinding { SourceKind = ValueSourceKind.Field, FieldName = "Gtin" },
            Gs1ElementBindings =
            [
                new Gs1ElementValueBinding
                {
                    Ai = "10",
                    ValueBinding = new ObjectValueBinding { SourceKind = ValueSourceKind.Field, FieldName = "Lot" }
                }
            ]
        };
        var document = new LabelDocument();
        document.Objects.Add(sku);
        document.Objects.Add(price);
        document.Objects.Add(barcode);

        // What the manager's MapFields action hands the mapping window: each old field and its users.
        var snapshots = DataSourceFieldMappingService.CaptureBindings(document);
        var usage = DataSourceFieldMappingService.BuildUsage(snapshots);

        // Sku is used by the Sku field binding and by the {Sku} token in Price's expression.
        Assert.Equal(["Sku", "Price"], usage["SKU"]);
        Assert.Equal(["Price"], usage["price"]);
        Assert.Equal(["Code"], usage["Lot"]);
        Assert.Equal(["Code"], usage["Gtin"]);
        Assert.Equal(4, usage.Count);

        // What the mapping window returns: old name → new field, with Gtin left unmapped.
        var mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Sku"] = "ItemCode",
            ["Price"] = "UnitPrice",
            ["Lot"] = "Batch"
        };

        var updated = DataSourceFieldMappingService.ApplyMappings(snapshots, mappings);

        // Three changes count: sku's field, price's expression and the GS1 Lot binding, while Gtin
        // has no mapping and stays as it was.
        Assert.Equal(3, updated);
        Assert.Equal("ItemCode", sku.DataBinding.FieldName);
        // Only the name inside each brace is replaced; the :N2 format and the counter token are
        // kept.
        Assert.Equal("{UnitPrice:N2} {ItemCode} {#Counter}", price.DataBinding.Expression);
        Assert.Equal("Gtin", barcode.DataBinding.FieldName);
        Assert.Equal("Batch", barcode.Gs1ElementBindings[0].ValueBinding.FieldName);

        // A reconnect that is abandoned puts the captured bindings back.
        DataSourceFieldMappingService.RestoreBindings(snapshots);

        Assert.Equal("sku", sku.DataBinding.FieldName);
        Assert.Equal("{Price:N2} {Sku} {#Counter}", price.DataBinding.Expression);
        Assert.Equal("Lot", barcode.Gs1ElementBindings[0].ValueBinding.FieldName);
    }
}
