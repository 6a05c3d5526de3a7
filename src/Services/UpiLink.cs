/*
 * The shop's UPI id, upi_id_v1, which a printed bill turns into a QR code to pay by.
 */
using System.Text.RegularExpressions;

namespace IxroVio.Services;

public static class UpiLink
{
    /// <summary>Whether the text reads like a UPI address: a name, an @, and the bank's handle (ramesh@okhdfcbank).</summary>
    public static bool LooksValid(string upi) => Regex.IsMatch(upi.Trim(), @"^[A-Za-z0-9._\-]{2,}@[A-Za-z][A-Za-z0-9]{1,}$");

    /// <summary>The payment link a QR code carries: pay this shop, in rupees, this amount.</summary>
    public static string For(string upi, string payee, double amount) =>
        $"upi://pay?pa={Uri.EscapeDataString(upi.Trim())}&pn={Uri.EscapeDataString(payee)}" +
        $"&am={amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}&cu=INR";
}
