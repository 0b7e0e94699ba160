/*
 * Gives the dotnet-ef tools a ClickDbContext bound to a design.db file relative to the working
 * directory, independent of AppPaths, so migrations build without starting the application.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace BellaNo.Infrastructure;

/// <summary>Fabrique utilisée uniquement par les outils dotnet-ef (migrations).</summary>
public sealed class DesignTimeFactory : IDesignTimeDbContextFactory<ClickDbContext>
{
    public ClickDbContext CreateDbContext(string[] args)
    {
        var options = new DbContextOptionsBuilder<ClickDbContext>()
            .UseSqlite("Data Source=design.db")
            .Options;
        return new ClickDbContext(options);
    }
}
