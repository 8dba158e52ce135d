/*
 * Turns a Mollie API error response into an exception whose message prefers detail over title and
 * appends the field; the Is* properties classify it by HTTP status.
 */
using System;

namespace MelveVo.Plugin.Payments.MolliePayment.Services;

/// <summary>
/// Exception describing an error response returned by the Mollie API.
/// </summary>
public class MollieException : Exception
{
    public MollieException(int status, string title, string detail, string field = null, string rawBody = null)
        : base(BuildMessage(status, title, detail, field))
    {
        Status = status;
        Title = title;
        Detail = detail;
        Field = field;
        RawBody = rawBody;
    }

    public MollieException(string message, Exception inner) : base(message, inner)
    {
        // Status 0 marks a failure with no HTTP response, so none of the Is* checks match.
        Status = 0;
        Detail = message;
    }

    public int Status { get; }
    public string Title { get; }
    public string Detail { get; }
    public string Field { get; }
    public string RawBody { get; }

    public bool IsUnauthorized => Status == 401;
    public bool IsNotFound => Status == 404;
    public bool IsValidation => Status == 422;
    /// <summary>
    /// True only for a 422 whose field starts with "lines", ignoring case.
    /// </summary>
    public bool IsLinesError => IsValidation && !string.IsNullOrWhiteSpace(Field) && Field.StartsWith("lines", StringComparison.OrdinalIgnoreCase);

    private static string BuildMessage(int status, string title, string detail, string field)
    {
        var summary = string.IsNullOrWhiteSpace(detail) ? title : detail;
        // For example, status 500 with a blank detail and title gives "Mollie API returned HTTP
        // 500."
        if (string.IsNullOrWhiteSpace(summary))
            summary = $"Mollie API returned HTTP {status}.";

        if (!string.IsNullOrWhiteSpace(field))
            summary = $"{summary} (field: {field})";

        return summary;
    }
}
