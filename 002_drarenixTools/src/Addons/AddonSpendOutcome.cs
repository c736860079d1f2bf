/*
 * Results of AddonService.SpendAsync; Failed covers unmapped error codes, transport failures and a
 * missing account.
 */
namespace drarenix.Tools.Addons;

public enum AddonSpendOutcome
{
    Spent,
    InsufficientBalance,
    NotConsumable,
    Failed
}
