// What a calling backend does with the library: bind the settings, get an App Store bearer token
// from the Redis-cached provider, and check a receipt as an Aptoide purchase.
// Run from the repository root: dotnet run --project example -- example/receipt.json
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Sellerix.Purchases.Common.Extensions;
using Sellerix.Purchases.Common.Interfaces;
using Sellerix.Purchases.Common.Models;
using Sellerix.Purchases.Global.Common.Enums;
using Sellerix.Purchases.Web.Area.Areas.Purchase;

var configuration = new ConfigurationBuilder()
    .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
    .Build();
var purchases = configuration.GetSection(PurchasesConfiguration.SectionKey).Get<PurchasesConfiguration>()!;

var services = new ServiceCollection()
    .AddLogging()
    .AddSingleton(sp => sp.GetRequiredService<ILoggerFactory>().CreateLogger("Purchases"))
    .AddAppleAppStoreServicesWithCaching(configuration, configuration["Redis:ConnectionString"]!)
    .BuildServiceProvider();

var token = await services.GetRequiredService<ICachedAuthorizationTokenProvider>().GetTokenAsync(CancellationToken.None);
Console.WriteLine($"App Store bearer token: {token[..32]}...");

var aptoide = new Aptoide(File.ReadAllText(args[0]), "coins_100", 0.99f, "0.99 USD", LanguageCodeType.En,
    purchases.Aptoide!, services.GetRequiredService<ILogger>());
var verified = aptoide.PurchaseItem(out var messages, out var transactionId, out _);
Console.WriteLine($"Aptoide purchase verified: {verified}");
Console.WriteLine($"Transaction id: {transactionId}");
foreach (var message in messages ?? [])
    Console.WriteLine(message);
