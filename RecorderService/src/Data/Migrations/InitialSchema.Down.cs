using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RecorderService.Data;

namespace RecorderService.Data.Migrations
{
    public partial class InitialSchema : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("chunk");
            migrationBuilder.DropTable("profiledevice");
            migrationBuilder.DropTable("sourcerecording");
            migrationBuilder.DropTable("device");
            migrationBuilder.DropTable("session");
            migrationBuilder.DropTable("profile");
        }
    }
}
