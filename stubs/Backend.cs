#:sdk Microsoft.NET.Sdk.Web
// Stand-in for the venue back end, which can't be had here: listens on 127.0.0.1:5081 and answers
// every request with what reached it (method, path and query, each header, the body's length).
// Run it with `dotnet run stubs/Backend.cs`; it is not part of src/WelmeRo.csproj's build.
using System.Text;

WebApplication lApp = WebApplication.Create(args);

lApp.Run(async context =>
{
    HttpRequest lRequest = context.Request;
    StringBuilder lAnswer = new StringBuilder();
    lAnswer.AppendLine(lRequest.Method + " " + lRequest.Path + lRequest.QueryString);
    foreach (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> lHeader in lRequest.Headers)
    {
        lAnswer.AppendLine(lHeader.Key + ": " + lHeader.Value);
    }
    MemoryStream lBody = new MemoryStream();
    await lRequest.Body.CopyToAsync(lBody);
    lAnswer.AppendLine("Body length: " + lBody.Length);
    await context.Response.WriteAsync(lAnswer.ToString());
});

lApp.Run("http://127.0.0.1:5081");
