// Stand-in for the services that subscribe to event bus topics: it accepts a POST on any path,
// prints the request's path and the body it received, and answers 200.
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var app = WebApplication.CreateBuilder(args).Build();
app.MapPost("/{**path}", async (HttpRequest request) =>
{
    using var reader = new StreamReader(request.Body);
    Console.WriteLine($"{request.Path} {await reader.ReadToEndAsync()}");
    return Results.Ok();
});
app.Run();
