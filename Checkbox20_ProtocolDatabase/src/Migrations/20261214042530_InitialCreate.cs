using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Checkbox20_ProtocolDatabase.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Tables are created principals first: AttributeDefs and Operations, then the tables
            // that reference them. Sqlite:Autoincrement makes Ids grow monotonically, so the Id of
            // a deleted row is not reused.
            migrationBuilder.CreateTable(
                name: "AttributeDefs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    IsEditable = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsOnetime = table.Column<bool>(type: "INTEGER", nullable: false),
                    MinValue = table.Column<int>(type: "INTEGER", nullable: false),
                    InitialValue = table.Column<int>(type: "INTEGER", nullable: false),
                    MaxValue = table.Column<int>(type: "INTEGER", nullable: false),
                    ValueSteps = table.Column<int>(type: "INTEGER", nullable: false),
                    Scope = table.Column<int>(type: "INTEGER", nullable: false),
                    Presence = table.Column<int>(type: "INTEGER", nullable: false),
                    ViewPosition = table.Column<int>(type: "INTEGER", nullable: false),
                    WizardTriggerTransition = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AttributeDefs", x => x.Id);
                });

            // Guid and DateTimeOffset are stored as TEXT and bool as INTEGER 0/1. EndTimeStamp is
            // NOT NULL, so a row needs an end value even while IsActive is set.
            migrationBuilder.CreateTable(
                name: "Operations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    OperationNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    UniqueOperationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    StartTimeStamp = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    EndTimeStamp = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    FirmwareVersion = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Operations", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "AttributeDefsListText",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Text = table.Column<string>(type: "TEXT", nullable: true),
                    CbDbAttributeDefId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AttributeDefsListText", x => x.Id);
                    // No onDelete is given. While SQLite enforces foreign keys, an AttributeDef
                    // still referenced here cannot be deleted; its list texts must be removed or
                    // unlinked first. The nullable column allows texts with no definition.
                    table.ForeignKey(
                        name: "FK_AttributeDefsListText_AttributeDefs_CbDbAttributeDefId",
                        column: x => x.CbDbAttributeDefId,
                        principalTable: "AttributeDefs",
                        principalColumn: "Id");
                });

            // This must follow Operations, whose Id it references through the nullable
            // CbDbOperationId.
            migrationBuilder.CreateTable(
                name: "Troops",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TroopNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    TroopType = table.Column<int>(type: "INTEGER", nullable: false),
                    SelectedDutyTime = table.Column<int>(type: "INTEGER", nullable: false),
                    SelectedDutyTimeId = table.Column<int>(type: "INTEGER", nullable: false),
                    SelectedAirtankPressure = table.Column<int>(type: "INTEGER", nullable: false),
                    SelectedAirtankReserve = table.Column<int>(type: "INTEGER", nullable: false),
                    SelectedAirtankVolume = table.Column<int>(type: "INTEGER", nullable: false),
                    AirtankPressureUnit = table.Column<string>(type: "TEXT", nullable: true),
                    CbDbOperationId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Troops", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Troops_Operations_CbDbOperationId",
                        column: x => x.CbDbOperationId,
                        principalTable: "Operations",
                        principalColumn: "Id");
                });

            // This must follow Troops. An event with a null CbDbTroopId belongs to no troop.
            migrationBuilder.CreateTable(
                name: "Events",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TimeStamp = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    EventType = table.Column<int>(type: "INTEGER", nullable: false),
                    EventArgs = table.Column<string>(type: "TEXT", nullable: true),
                    CbDbTroopId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Events", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Events_Troops_CbDbTroopId",
                        column: x => x.CbDbTroopId,
                        principalTable: "Troops",
                        principalColumn: "Id");
                });

            // This must follow Troops, and it must come before Attributes, which references it.
            migrationBuilder.CreateTable(
                name: "TroopMember",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MemberNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    TransponderSerial = table.Column<string>(type: "TEXT", nullable: true),
                    TransponderUid = table.Column<string>(type: "TEXT", nullable: true),
                    ExpiryDate = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    IsBosNumber = table.Column<bool>(type: "INTEGER", nullable: false),
                    CbDbTroopId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TroopMember", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TroopMember_Troops_CbDbTroopId",
                        column: x => x.CbDbTroopId,
                        principalTable: "Troops",
                        principalColumn: "Id");
                });

            // This is created last because it references Operations, Troops and TroopMember. All
            // three links are nullable, so nothing here requires exactly one owner per attribute.
            migrationBuilder.CreateTable(
                name: "Attributes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AttributeId = table.Column<int>(type: "INTEGER", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    CbDbOperationId = table.Column<int>(type: "INTEGER", nullable: true),
                    CbDbTroopId = table.Column<int>(type: "INTEGER", nullable: true),
                    CbDbTroopMemberId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Attributes", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Attributes_Operations_CbDbOperationId",
                        column: x => x.CbDbOperationId,
                        principalTable: "Operations",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Attributes_TroopMember_CbDbTroopMemberId",
                        column: x => x.CbDbTroopMemberId,
                        principalTable: "TroopMember",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Attributes_Troops_CbDbTroopId",
                        column: x => x.CbDbTroopId,
                        principalTable: "Troops",
                        principalColumn: "Id");
                });

            // Each foreign key column gets its own index. These speed up loading children by
            // parent and the checks made when a parent row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_AttributeDefsListText_CbDbAttributeDefId",
                table: "AttributeDefsListText",
                column: "CbDbAttributeDefId");

            migrationBuilder.CreateIndex(
                name: "IX_Attributes_CbDbOperationId",
                table: "Attributes",
                column: "CbDbOperationId");

            migrationBuilder.CreateIndex(
                name: "IX_Attributes_CbDbTroopId",
                table: "Attributes",
                column: "CbDbTroopId");

            migrationBuilder.CreateIndex(
                name: "IX_Attributes_CbDbTroopMemberId",
                table: "Attributes",
                column: "CbDbTroopMemberId");

            migrationBuilder.CreateIndex(
                name: "IX_Events_CbDbTroopId",
                table: "Events",
                column: "CbDbTroopId");

            migrationBuilder.CreateIndex(
                name: "IX_TroopMember_CbDbTroopId",
                table: "TroopMember",
                column: "CbDbTroopId");

            migrationBuilder.CreateIndex(
                name: "IX_Troops_CbDbOperationId",
                table: "Troops",
                column: "CbDbOperationId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables are dropped dependents first. Attributes and AttributeDefsListText go before
            // their principals, TroopMember and Events before Troops, and Operations last.
            // Reordering would break while foreign keys are enforced. The indexes are dropped
            // together with their tables.
            migrationBuilder.DropTable(
                name: "AttributeDefsListText");

            migrationBuilder.DropTable(
                name: "Attributes");

            migrationBuilder.DropTable(
                name: "Events");

            migrationBuilder.DropTable(
                name: "AttributeDefs");

            migrationBuilder.DropTable(
                name: "TroopMember");

            migrationBuilder.DropTable(
                name: "Troops");

            migrationBuilder.DropTable(
                name: "Operations");
        }
    }
}
