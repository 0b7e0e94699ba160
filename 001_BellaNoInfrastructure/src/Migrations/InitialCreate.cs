using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BellaNo.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ClickDbContext))]
    [Migration("20261114185009_InitialCreate")]
    public partial class InitialCreate : Migration
    {
    }
}
