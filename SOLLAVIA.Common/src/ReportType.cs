/*
 * Enumerates the detail levels a report can be produced at, plus an export form.
 */
namespace SOLLAVIA.Common
{
    public enum ReportType
    {
        OneLine,
        Summary,
        Complete,
        Export
    }
}
