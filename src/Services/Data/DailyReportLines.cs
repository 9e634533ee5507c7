/*
 * Report line records: payment count and amount per payment type, and gross and VAT per rate.
 */
using CybeZa.WPF.Data;
using CybeZa.WPF.Services;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Services.Data;

public record PaymentBreakdown(string PaymentType, int Count, decimal Amount);

public record VatReportLine(decimal Rate, decimal Gross, decimal Vat);
