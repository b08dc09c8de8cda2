/*
 * The start of the program, where it runs without WPF: the login gate App consults before it opens
 * the main window, and the container App builds (AppServices) resolving every registration that needs no WPF against
 * a new SQLite database made the way the start makes it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Data.Upgrade;
using pos_app.Shared.Services;
using Xunit;

namespace pos_app.Tests;

public sealed class StartupTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pos-start-" + Guid.NewGuid().ToString("N"));
    private string Cs => "Data Source=" + Path.Combine(_dir, "pos.db") + ";Pooling=False";

    public StartupTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public void LoginGateAsksForTheFirstPasswordAndOtherwiseForLogin()
    {
        static Task<bool> Yes() => Task.FromResult(true);
        static Task<bool> No() => Task.FromResult(false);

        Assert.Equal(LoginStartup.NoPasswordsYet, LoginRequirementGate.Decide(LoginRequirementGate.Read(Yes, No, No)));
        Assert.Equal(LoginStartup.ShowLogin, LoginRequirementGate.Decide(LoginRequirementGate.Read(Yes, No, Yes)));
        Assert.Equal(LoginStartup.NoLogin, LoginRequirementGate.Decide(LoginRequirementGate.Read(No, No, No)));
    }

    [Fact]
    public void LoginGateThatCannotReadTheUsersDoesNotOpenWithoutLogin()
    {
        var never = new TaskCompletionSource<bool>();
        var requirement = LoginRequirementGate.Read(() => never.Task, () => Task.FromResult(true),
            () => Task.FromResult(true), timeoutMs: 200);
        Assert.Equal(LoginStartup.Unreadable, LoginRequirementGate.Decide(requirement));

        var failing = LoginRequirementGate.Read(() => throw new InvalidOperationException("database gone"),
            () => Task.FromResult(true), () => Task.FromResult(true), timeoutMs: 2000);
        Assert.Equal(LoginStartup.Unreadable, LoginRequirementGate.Decide(failing));
    }

    [Fact]
    public void ContainerResolvesEveryDataServiceOnANewDatabase()
    {
        new DatabaseUpgradeService(Cs, false).UpgradeDatabase();

        var services = AppServices.Register(new ServiceCollection(), Cs, false);
        using var root = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = false });

        // Every registration is resolved; one whose type needs WPF (the screens' view models, which
        // cannot load on Linux) is passed over, any other failure fails the test.
        var registered = services.Select(d => d.ServiceType).Distinct().ToList();
        var resolved = new List<Type>();

        AppDbContext first;
        using (var scope = root.CreateScope())
        {
            var failed = new List<string>();
            foreach (var type in registered)
            {
                try { Assert.NotNull(scope.ServiceProvider.GetRequiredService(type)); resolved.Add(type); }
                catch (Exception ex) when (NeedsWpf(ex)) { }
                catch (Exception ex) { failed.Add(type.Name + ": " + ex.GetBaseException().Message); }
            }
            Assert.True(failed.Count == 0, string.Join("\n", failed));
            Assert.Contains(resolved, t => t.Name == "IProductService");
            Assert.Contains(resolved, t => t.Name == "IUserService");

            // One context per scope: the services a scope hands out work on the same context.
            first = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            Assert.Same(first, scope.ServiceProvider.GetRequiredService<AppDbContext>());
            Assert.True(first.Database.CanConnect());
            first.Users.Take(1).ToList();
        }
        using (var scope = root.CreateScope())
            Assert.NotSame(first, scope.ServiceProvider.GetRequiredService<AppDbContext>());

        using var fromFactory = root.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();
        fromFactory.Users.Take(1).ToList();
    }

    /// <summary>
    /// True when the failure is WPF that this machine lacks: an assembly that is not here, or a type or
    /// member the tests' WPF stand-ins do not hold.
    /// </summary>
    private static bool NeedsWpf(Exception ex) =>
        new[] { "PresentationFramework", "PresentationCore", "WindowsBase", "System.Xaml" }
            .Any(a => ex.ToString().Contains("assembly '" + a + ","))
        || ex.ToString().Contains("Method not found: '") && ex.ToString().Contains("System.Windows.");
}
