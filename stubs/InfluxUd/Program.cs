// Stand-in for the Influx UD application: receives "hydraulic event archived" (POST external/hydraulicEvents/{id}) and logs it.
var app = WebApplication.Create(args);
app.MapPost("/external/hydraulicEvents/{id}", async (string id, HttpRequest request) =>
{
    string body = await new StreamReader(request.Body).ReadToEndAsync();
    app.Logger.LogInformation("Hydraulic event {Id} archived: {Body} (X-Api-Key: {Key})", id, body, request.Headers["X-Api-Key"].ToString());
    return Results.Ok();
});
app.Run(app.Configuration["urls"] is null ? "http://localhost:5099" : null);
