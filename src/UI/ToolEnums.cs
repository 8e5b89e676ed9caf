/*
 * Declares the field kinds and result statuses as plain enums.
 */
namespace Allevo.Core.UI
{
    public enum FieldKind { Text, Multiline, Combo, EditableCombo, Check, Number, Folder, OpenFile, SaveFile, Info }

    public enum ResultStatus { Ok, Warning, Error, Skipped, Info }
}
