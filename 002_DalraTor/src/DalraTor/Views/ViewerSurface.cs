/*
 * Four enums, FillSignTool, FitMode, LayoutMode and ViewTool, each numbered explicitly from 0,
 * where 0 is None or the first choice.
 */
namespace DalraTor.Views;

public enum FillSignTool
{
    None = 0,
    Signature = 1,
    Initials = 2,
    Text = 3,
    Tick = 4,
    Cross = 5,
    Date = 6,
}

public enum FitMode
{
    None = 0,
    Width = 1,
    Page = 2,
}

public enum LayoutMode
{
    Continuous = 0,
    SinglePage = 1,
    TwoUp = 2,
}

public enum ViewTool
{
    Select = 0,
    Hand = 1,
    EditText = 2,
}
