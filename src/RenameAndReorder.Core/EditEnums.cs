/*
 * Lists the numbering styles, missing-time handling, edit modes and filter comparisons that
 * editing and filtering code can choose from.
 */
namespace RenameAndReorder.Core;

public enum NumberStyle { Suffix, Prefix, Parentheses, SequenceOnly, Custom }
public enum MissingTimePolicy { Last, FileModified, Exclude }
public enum EditMode { Set, ShiftTime, ShiftNumber, Remove, AppendList, RemoveListItems }
public enum FilterOperator
{
    Contains,
    Equals,
    DoesNotContain,
    NotEquals,
    GreaterThan,
    LessThan,
    Present,
    Missing
}
