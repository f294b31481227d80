/// <summary>
/// Empty class with only a parameterless constructor; it carries no data or behaviour.
/// </summary>
public class ReportDataSource1
{
    public ReportDataSource1()
    {
    }
}
