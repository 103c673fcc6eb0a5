using Microsoft.Data.Sqlite;
using Umbraco.Cms.Core.Services;
using Xunit;

namespace StatiGen.Tests;

[Collection("Umbraco")]
public class InstallTests
{
    private readonly UmbracoFixture _fixture;

    public InstallTests(UmbracoFixture fixture) => _fixture = fixture;

    [Fact]
    public void Boot_RunsTheMigrationPlan_CreatingEveryTableAndColumn()
    {
        // These are not full schemas: each table lists only the columns to look for, and extra
        // columns are allowed.
        var expected = new Dictionary<string, string[]>
        {
            ["statigenSite"] = new[] { "postBuildActions", "sourceUrl", "deployBlocked", "deployBlockedReason", "siteRootNode", "mode", "multiSite", "groupId" },
            ["statigenSiteGroup"] = new[] { "id", "name" },
            ["statigenBuild"] = new[] { "buildType", "status" },
            ["statigenBuildLog"] = new[] { "message" },
            ["statigenDeploy"] = new[] { "buildId" },
            ["statigenDeployLog"] = new[] { "message" },
            ["statigenDeployedFile"] = new[] { "path", "checksum" },
            ["statigenContentRelationship"] = new[] { "nodeId", "relatedId" },
            ["statigenPendingChange"] = new[] { "action" },
            ["statigenPermissions"] = new[] { "groups", "sites" },
            ["statigenAuditLog"] = new[] { "actionId", "message" },
        };

        // Read-only mode keeps this second connection from writing to the file the running host
        // uses.
        using var connection = new SqliteConnection($"Data Source={_fixture.ContentRoot}/umbraco/Data/Umbraco.sqlite.db;Mode=ReadOnly");
        connection.Open();
        foreach (var (table, columns) in expected)
        {
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT name FROM pragma_table_info('{table}')";
            var actual = new List<string>();
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    actual.Add(reader.GetString(0));
                }
            }

            Assert.All(columns, column => Assert.Contains(column, actual));
        }

        // The key-value store keeps the migration plan's state under this key, and the expected
        // value is the name of its final step.
        Assert.Equal("create-audit-log-table", _fixture.Get<IKeyValueService>().GetValue("Umbraco.Core.Upgrader.State+StatiGen"));
    }
}
