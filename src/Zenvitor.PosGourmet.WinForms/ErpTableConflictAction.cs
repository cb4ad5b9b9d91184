/*
 * Lists the actions for an ERP table conflict. Cancel is the default value.
 */
namespace Zenvitor.PosGourmet.WinForms;

internal enum ErpTableConflictAction
{
    Cancel,
    Interchange,
    Notify,
    Ignore
}
