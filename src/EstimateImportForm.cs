using EstimationHelper.Data;

namespace EstimationHelper;

/// <summary>見積の取り込みで、同梱の印刷設定・得意先を反映するかを選ぶ</summary>
public sealed class EstimateImportForm : SimpleDialog
{
    private readonly CheckBox _pageSettings;
    private readonly CheckBox _customer;

    public bool ApplyPageSettings => _pageSettings.Checked;
    public bool ApplyCustomer => _customer.Checked;

    public EstimateImportForm(EstimatePackage package) : base("見積の取り込み", "取り込む", new Size(380, 150))
    {
        AddLabel($"「{package.Root.Name}」を新しい見積として取り込みます。");
        _pageSettings = AddCheck("印刷設定も反映する", package.PageSettings != null);
        _pageSettings.Enabled = package.PageSettings != null;
        _customer = AddCheck("得意先も反映する", package.Customer != null);
        _customer.Enabled = package.Customer != null;
    }
}
