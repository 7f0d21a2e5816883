// A stand-in for the dashboard that the owl widget reads: it serves the status file named on the
// command line, read afresh on each request, at http://127.0.0.1:7090.
using System.Net;

string file = args[0];
var app = WebApplication.Create();
app.MapGet("/api/status", () => Results.Text(File.ReadAllText(file), "application/json"));
app.MapGet("/", () => Results.Text("<!DOCTYPE html><title>Dashboard</title><pre>" + WebUtility.HtmlEncode(File.ReadAllText(file)) + "</pre>", "text/html; charset=utf-8"));
app.Run("http://127.0.0.1:7090");
