/*
 * Queues account creates through the "xRM Create Entity" action in Cached mode, then reads the
 * queue tables directly with raw SQL and runs "xRM Cached Execution" to replay them. Queue returns
 * the run's JobGuid, which the queue table stores as RunId, and Status reads back the StatusId for
 * that run. The tests expect StatusId 0 for a row still waiting and 2 for a row that was replayed.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Intelledox.Action;
using Intelledox.Controller;
using Intelledox.Model;
using Xunit;

namespace MicrosoftDynamicsConnector.Tests
{
    // Creates queued in the platform database and replayed by the scheduled action.
    [Collection("host")]
    public class CachedExecutionTests
    {
        /// <summary>
        /// Shared through the xUnit "host" collection fixture, so every test class in the
        /// collection works against the same platform database and CRM.
        /// </summary>
        private readonly Host host;

        public CachedExecutionTests(Host host)
        {
            this.host = host;
        }

        /// <summary>
        /// The cached action reports Success even though nothing reaches CRM yet, and the returned
        /// JobGuid is the RunId used to find the queued row.
        /// </summary>
        private Guid Queue(Guid bu, string properties)
        {
            var p = host.Properties(bu, "xRM Create Entity", "xRM Entity=account", "Entity Properties [1 per line]=" + properties, "Execution Mode [Standard|Cached]=Cached");
            Assert.Equal(ActionResultType.Success, host.Run(p).Result);
            return p.JobGuid;
        }

        /// <summary>
        /// Runs any statement and copies each row into an object array in column order; for INSERT
        /// or DELETE the reader has no rows, so the list comes back empty.
        /// </summary>
        private List<object[]> Sql(string query)
        {
            var rows = new List<object[]>();
            using (var conn = new SqlConnection(host.SqlConnectionString))
            using (var cmd = new SqlCommand(query, conn))
            {
                conn.Open();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        private int Status(Guid runId)
        {
            // Single also checks that each run queued exactly one row, and throws on none or
            // several.
            return (int)Sql("SELECT StatusId FROM IXS_CachedAction WHERE RunId = '" + runId + "'").Single()[0];
        }

        [Fact]
        public void CachedModeQueuesTheCreateWithoutTheExecutionMode()
        {
            var bu = host.NewBusinessUnit();
            var runId = Queue(bu, "name=Queued Only Ltd");

            Assert.Equal(0, Status(runId));
            var guid = (Guid)Sql("SELECT CachedActionGuid FROM IXS_CachedAction WHERE RunId = '" + runId + "'").Single()[0];
            var attributes = Sql("SELECT AttributeValue FROM IXS_CachedActionAttribute WHERE CachedActionGuid = '" + guid + "'").Select(r => (string)r[0]).ToList();
            // Only the entity name and the property text are stored, in that order, so the
            // Execution Mode setting is not among the queued attributes.
            Assert.Equal(new[] { "account", "name=Queued Only Ltd" }, attributes);
            Assert.Empty(host.Find("account", "name", "Queued Only Ltd"));
        }

        [Fact]
        public void ScheduledRunReplaysQueueAndCachesOptionSets()
        {
            var bu = host.NewBusinessUnit();
            var good = Queue(bu, "name=Replayed Pty Ltd\nnumberofemployees=12");
            // nosuchattribute is not an account field, so replaying this row fails while the good
            // one in the same run still succeeds.
            var bad = Queue(bu, "name=Never Made Ltd\nnosuchattribute=1");
            var ds = DataServiceController.GetDataServices(bu).Single();
            DataObjectController.DataObjects.Add(new DataObject { DataServiceGuid = ds.DataServiceGuid, Name = "budgetstatus", ObjectType = Host.OptionSetType });
            DataObjectController.DataObjects.Add(new DataObject { DataServiceGuid = ds.DataServiceGuid, Name = "account", ObjectType = Host.EntityType });

            host.Run(bu, "xRM Cached Execution");

            Assert.Equal(2, Status(good));
            // The text "12" from the property list arrives in CRM as the integer 12.
            Assert.Equal(12, host.Find("account", "name", "Replayed Pty Ltd").Single()["numberofemployees"]);
            Assert.Equal(0, Status(bad));
            Assert.Empty(host.Find("account", "name", "Never Made Ltd"));
            var cached = Sql("SELECT [Key], Value, Description FROM IXS_OptionSetCache WHERE OptionSetName = 'budgetstatus'");
            Assert.Equal(4, cached.Count);
            Assert.Contains(cached, r => (string)r[0] == "Can Buy" && (int)r[1] == 2 && (string)r[2] == "Budget is available.");
            // The entity-type data object adds nothing to the cache; only the option-set one does.
            Assert.Empty(Sql("SELECT [Key] FROM IXS_OptionSetCache WHERE OptionSetName = 'account'"));
        }

        [Fact]
        public void AFailedReplayRunPutsTakenRowsBackInTheQueue()
        {
            var bu = host.NewBusinessUnit();
            var broken = Guid.NewGuid();
            // A row with no RunId cannot be read back, so the run stops with an exception.
            Sql("INSERT INTO IXS_CachedAction (CachedActionGuid, ActionTypeId, JobId, UserId, ProjectTypeId, StatusId) VALUES ('" + broken + "', '" + Guid.Empty + "', '" + Guid.Empty + "', '" + Guid.Empty + "', '" + Guid.Empty + "', 0)");
            var p = host.Properties(bu, "xRM Cached Execution");

            Assert.Equal(ActionResultType.Failed, host.Run(p).Result);

            Assert.Contains(p.Messages, m => m.StartsWith("Microsoft Dynamics Connector - xRMCachedExecutionAction: "));
            // The row the failed run had taken is back at StatusId 0.
            Assert.Equal(0, (int)Sql("SELECT StatusId FROM IXS_CachedAction WHERE CachedActionGuid = '" + broken + "'").Single()[0]);
            // Removes the row, since it would make every later replay run against this database
            // throw in the same way.
            Sql("DELETE FROM IXS_CachedAction WHERE CachedActionGuid = '" + broken + "'");
        }
    }
}
