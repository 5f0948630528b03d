// Stand-in for Paddle's billing API (api.paddle.com / sandbox-api.paddle.com), for the server's
// VELLATOR_PADDLE_API_BASE_URL (--paddle-api-base-url). It answers only the calls PaddleApiClient
// makes, and always as an account that has paid nothing: no customer, no subscription.
//
//   dotnet run --project stubs/BillingStandIn -- --urls http://127.0.0.1:5090
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();

// Paddle refuses a request without a bearer API key; so does the stand-in.
app.Use(async (context, next) =>
{
    var authorization = context.Request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal) || authorization.Length <= "Bearer ".Length)
    {
        await Error(StatusCodes.Status401Unauthorized, "authentication_missing", "No API key was sent.").ExecuteAsync(context);
        return;
    }

    await next(context);
});

// GET /subscriptions (optionally ?customer_id=): an empty page, the last one.
app.MapGet("/subscriptions", () => Results.Json(new
{
    data = Array.Empty<object>(),
    meta = new { request_id = RequestId(), pagination = new { per_page = 200, next = (string?)null, has_more = false, estimated_total = 0 } }
}));

// Every call about one subscription or customer: there is none.
app.MapGet("/subscriptions/{subscriptionId}", (string subscriptionId) => NotFound("subscription", subscriptionId));
app.MapMethods("/subscriptions/{subscriptionId}", ["PATCH"], (string subscriptionId) => NotFound("subscription", subscriptionId));
app.MapMethods("/subscriptions/{subscriptionId}/preview", ["PATCH"], (string subscriptionId) => NotFound("subscription", subscriptionId));
app.MapPost("/subscriptions/{subscriptionId}/cancel", (string subscriptionId) => NotFound("subscription", subscriptionId));
app.MapPost("/customers/{customerId}/portal-sessions", (string customerId) => NotFound("customer", customerId));

app.Run();

static IResult NotFound(string entity, string id) =>
    Error(StatusCodes.Status404NotFound, "not_found", $"Entity {entity} {id} not found.");

// Paddle's error envelope: {"error": {"type", "code", "detail"}, "meta": {"request_id"}}.
static IResult Error(int status, string code, string detail) => Results.Json(
    new { error = new { type = "request_error", code, detail }, meta = new { request_id = RequestId() } },
    new JsonSerializerOptions(),
    statusCode: status);

static string RequestId() => Guid.NewGuid().ToString();
