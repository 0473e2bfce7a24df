using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Belrorel.Pos.Infrastructure.Persistence;

#nullable disable

namespace Belrorel.Pos.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261211005008_MerchantStripeAccounts")]
    public partial class MerchantStripeAccounts : Migration
    {
    }
}
