/*
 * Report records: a period summary that derives net and average bill, and named
 * quantity-and-amount lines.
 */
namespace IxroVio.Data;

public sealed record PeriodSummary(double Sales, double Collected, double Outstanding, double Expenses, int Bills,
    double OtherIncome = 0)
{
    public double Net => Collected + OtherIncome - Expenses;
    public double AverageBill => Bills == 0 ? 0 : Sales / Bills;
}
public sealed record ReportLine(string Name, double Qty, double Amount);
