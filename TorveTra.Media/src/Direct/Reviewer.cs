using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace TorveTra.Direct;

/// <summary>
/// Sends reviews to <see cref="DirectServers.Reviews"/> and keeps the one being written. Where the draft
/// is kept is the caller's: <paramref name="stored"/> reads it, <paramref name="keep"/> writes it, and
/// <paramref name="sent"/> records that the server has a review, so it is not offered again.
/// </summary>
public sealed class Reviewer(HttpClient http, Func<ReviewDraft?> stored, Action<ReviewDraft?> keep, Action sent)
{
    /// <summary>The review written but not sent yet.</summary>
    public ReviewDraft? Draft => stored();

    public void Keep(ReviewDraft draft) => keep(draft);

    /// <summary>
    /// Sends the review, cleaned, with the app's and Windows' versions and the app's language. The
    /// server answers 200 or 201 when it took it, 409 when it has one from this sender, 400 or 422
    /// with the <c>field</c> it refused, and anything else when it cannot take reviews now.
    /// </summary>
    public async Task<ReviewOutcome> SendAsync(ReviewDraft draft, Version app, Version windows, string language)
    {
        if (DirectServers.Reviews is not { } address) return new ReviewOutcome.TryLater();
        using HttpResponseMessage response = await http.PostAsJsonAsync(address, new
        {
            rating = draft.Rating,
            name = ReviewRules.CleanText(draft.Name),
            text = ReviewRules.CleanText(draft.Text),
            app = app.ToString(),
            windows = windows.ToString(),
            language,
        });
        if (response.StatusCode is HttpStatusCode.OK or HttpStatusCode.Created or HttpStatusCode.Conflict)
        {
            keep(null);
            sent();
            return response.StatusCode == HttpStatusCode.Conflict ? new ReviewOutcome.AlreadySent() : new ReviewOutcome.Sent();
        }
        if (response.StatusCode is not (HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity)
            || (await response.Content.ReadFromJsonAsync<JsonObject>())?["field"]?.GetValue<string>() is not { } field)
            return new ReviewOutcome.TryLater();
        ReviewField part = field switch
        {
            "rating" => ReviewField.Rating,
            "name" => ReviewField.Name,
            "text" => ReviewField.Text,
            _ => ReviewField.Other,
        };
        return new ReviewOutcome.Invalid(part, field);
    }
}
