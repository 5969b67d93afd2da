/*
 * Hosts the email API: MVC controllers plus one EmailFactory for the whole app, so each account's
 * Graph client is built once and shared by all requests.
 */
using ALVOVIA.EmailCore.Interfaces;
using ALVOVIA.EmailCore.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();
builder.Services.AddSingleton<IEmailFactory, EmailFactory>();
var app = builder.Build();
app.MapControllers();
app.Run();
