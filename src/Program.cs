/*
 * Configures and starts the web API: the Npgsql database context, unit of work, scoped
 * registration of concrete classes under their program interfaces, AutoMapper, HTTP clients,
 * MassTransit over RabbitMQ with the webhook consumer, and JWT bearer authentication. After the
 * build it installs a handler that wraps errors in the common response envelope. It then prepares
 * the database in a startup scope by creating the schema, running the SQL functions script,
 * seeding, and realigning two identity sequences. Request logging, static files, authentication
 * and authorization then run before the controllers.
 */
using System.Text;
using ALSAVAN.Ocr.Api.Consumer;
using ALSAVAN.Ocr.Api.Data;
using ALSAVAN.Ocr.Api.Models.Mappings;
using ALSAVAN.Ocr.Api.Models.Settings;
using ALSAVAN.Ocr.Api.Persistence;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Bases.Repositories;
using ALSAVAN.Shared.Common.Interfaces.Helpers;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.ViewModels.Common;
using MassTransit;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Serilog;

var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;

builder.Host.UseSerilog((context, logger) => logger.ReadFrom.Configuration(context.Configuration).WriteTo.Console());

builder.Services.AddDbContext<ALSAVANDbContext>(options =>
    options.UseNpgsql(configuration.GetConnectionString("DefaultConnection")));
// Requests for the base DbContext type resolve to the same per-request ALSAVANDbContext instance
// instead of a second context.
builder.Services.AddScoped<DbContext>(sp => sp.GetRequiredService<ALSAVANDbContext>());
builder.Services.AddScoped<IUnitOfWork, UnitOfWork>();

// Every class of this program that implements one of its own interfaces (repositories, services,
// producers, helpers) is registered under that interface, one instance per request.
foreach (var type in typeof(Program).Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericType))
{
    // The namespace filter drops framework interfaces such as IDisposable. A class with two
    // program interfaces gets two registrations, so resolving it through both within one request
    // yields two separate instances.
    foreach (var contract in type.GetInterfaces().Where(i => i.Namespace?.StartsWith("ALSAVAN.Ocr.Api.") == true))
        builder.Services.AddScoped(contract, type);
}

builder.Services.AddAutoMapper(cfg => { }, typeof(ArchiveMapping).Assembly);
builder.Services.AddHttpClient();
builder.Services.AddHttpClient<IApiClientService, ApiClientService>();
builder.Services.AddHttpContextAccessor();

var rabbit = configuration.GetSection("RabbitMQSettings").Get<RabbitMQSettings>() ?? new RabbitMQSettings();
builder.Services.AddMassTransit(x =>
{
    x.AddConsumer<WebHookConsumer>();
    x.UsingRabbitMq((context, cfg) =>
    {
        cfg.Host(rabbit.HostName ?? "127.0.0.1", (ushort)(rabbit.Port == 0 ? 5672 : rabbit.Port), rabbit.VirtualHost ?? "/", h =>
        {
            h.Username(rabbit.UserName ?? "guest");
            h.Password(rabbit.Password ?? "guest");
        });
        cfg.ConfigureEndpoints(context);
    });
});

builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(options =>
    {
        // Claim types stay as written in the token, so "sub" is not renamed to the long URI claim
        // type.
        options.MapInboundClaims = false;
        options.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidIssuer = configuration["Jwt:Issuer"],
            ValidateAudience = true,
            ValidAudience = configuration["Jwt:Audience"],
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["Jwt:Key"])),
        };
    });
builder.Services.AddAuthorization();
// Tuples (the table of contents) are written with their fields (item1, item2, ...).
builder.Services.AddControllers().AddJsonOptions(o => o.JsonSerializerOptions.IncludeFields = true);

var app = builder.Build();

// A CommonException answers with its code and message in the usual envelope; any other error
// with 500.
app.UseExceptionHandler(errorApp => errorApp.Run(async context =>
{
    var error = context.Features.Get<IExceptionHandlerFeature>()?.Error;
    int code = error is CommonException common ? common.StatusCode : 500;
    // The HTTP status stays in 400–599; any other code sends 200 while meta still carries it. For
    // example, a CommonException with code 0 answers HTTP 200 with meta code 0.
    context.Response.StatusCode = code is >= 400 and < 600 ? code : 200;
    await context.Response.WriteAsJsonAsync(new DefaultResponse { meta = new Meta(code, error?.Message) });
}));

using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<ALSAVANDbContext>();
    // EnsureCreated does nothing when the database already has tables, so the functions script
    // below runs on every start and must be safe to repeat.
    db.Database.EnsureCreated();
    db.Database.ExecuteSqlRaw(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Persistence", "Sql", "functions.sql")));
    new DatabaseSeeder(db).SeedInitialData();
    // The seeder writes fixed ids; the identity sequences move past them.
    db.Database.ExecuteSqlRaw("SELECT setval(pg_get_serial_sequence('documentform', 'id'), (SELECT MAX(id) FROM documentform))");
    db.Database.ExecuteSqlRaw("SELECT setval(pg_get_serial_sequence('templatecodes', 'id'), (SELECT MAX(id) FROM templatecodes))");
}

app.UseSerilogRequestLogging();
// Uploaded SVG images are served sandboxed, so a script inside one does not run as this site.
app.UseStaticFiles(new StaticFileOptions
{
    OnPrepareResponse = context =>
    {
        // The suffix test ignores case, so "Logo.SVG" is sandboxed as well.
        if (context.File.Name.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            context.Context.Response.Headers.ContentSecurityPolicy = "sandbox";
    },
});
// Authentication must run before authorization, so the user is known when policies are checked.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();

public partial class Program
{
}
