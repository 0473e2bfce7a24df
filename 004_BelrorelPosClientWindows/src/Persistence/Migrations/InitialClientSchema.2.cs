#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace Belrorel.Pos.Client.Windows.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class InitialClientSchema : Migration
    {
    }
}
