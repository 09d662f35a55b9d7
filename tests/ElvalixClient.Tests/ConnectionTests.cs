using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using daldenia;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElvalixClient.Tests
{
    // Issue 5: association, connection and authentication to the ELVALIX server, time offset.
    public class ConnectionTests
    {
        /// <summary>
        /// Association waits for a ready database, a collected computer and a connected client.
        /// Without them it is refused, as the next test shows.
        /// </summary>
        [Fact]
        public void AssociationFromTheInterfaceSavesTheTokensThenAuthenticates()
        {
            using (Farm farm = new Farm())
            {
                farm.AddDevices();
                ElvalixService service = farm.StartService();
                Farm.Until(() => service.Database.Ready && service.EquipmentStorage.Computer != null && service.DockClient.Connected, 60, "base prête, équipements collectés, client connecté");

                using (PipeClient ui = new PipeClient())
                {
                    // The client key is sent with surrounding spaces and must be trimmed, since
                    // the association carries the bare computer uuid. The cluster key splits into
                    // "farm" and "secret".
                    ui.Send("association", new Dictionary<string, object> { { "key", Farm.ClusterKey }, { "keyClient", " " + Farm.ComputerUuid + " " } });
                    Assert.True((bool)ui.WaitFor("association")["associated"]);

                    JObject association = farm.WaitFor("association");
                    Assert.Equal(Farm.ComputerUuid, (string)association["payload"]["uuid"]);
                    Assert.Equal("DelPro", (string)association["payload"]["label"]);
                    Assert.Equal("farm", (string)association["payload"]["clusterTokenId"]);
                    Assert.Equal("secret", (string)association["payload"]["clusterTokenSecret"]);

                    // dock-state.json holds the tokens the test server issued, and conf.txt must
                    // hold the same ones.
                    JObject known = (JObject)JObject.Parse(File.ReadAllText(Path.Combine(farm.Dir, "dock-state.json")))["associations"][Farm.ComputerUuid];
                    daldenia.Config.Config config = LoadConfig(farm);
                    Assert.Equal(Farm.ComputerUuid, config.Uuid);
                    Assert.Equal((string)known["tokenId"], config.TokenId);
                    Assert.Equal((string)known["tokenSecret"], config.TokenSecret);

                    JObject authentication = farm.WaitFor("authentication");
                    Assert.Equal(Farm.ComputerUuid, (string)authentication["payload"]["uuid"]);
                    Assert.Equal(config.TokenId, (string)authentication["payload"]["tokenId"]);
                    Assert.Equal(config.TokenSecret, (string)authentication["payload"]["tokenSecret"]);
                    ui.WaitFor("sync_dock_client", m => (string)m["dock_client_status"] == "authenticated");
                    // The interface hears of the status before the client's flag is set.
                    Farm.Until(() => service.DockClient.Authenticated, 30, "client authentifié");
                }
            }
        }

        /// <summary>
        /// Each reason shows up once the conditions before it are met: database, then key format,
        /// equipment, server group and connection.
        /// </summary>
        [Fact]
        public void AssociationRefusalsReachTheInterfaceWithTheirReason()
        {
            using (Farm farm = new Farm())
            {
                farm.StopDatabase();
                ElvalixService service = farm.StartService();
                using (PipeClient ui = new PipeClient())
                {
                    Assert.Equal("databaseNotReady", Refusal(ui, Farm.ClusterKey));

                    farm.StartDatabase();
                    // The restarted database gets its version row back so a version can be read.
                    farm.Sql("INSERT INTO DatabaseInfo (OID, CurrentAppVersion) VALUES (1, '2013.1.0')");
                    Farm.Until(() => service.Database.Ready && service.DockClient.Connected, 60, "base prête, client connecté");
                    // A key without ':' fails on format before the equipment is checked.
                    Assert.Equal("invalidKeyFormat", Refusal(ui, "farm-secret"));
                    Assert.Equal("equipmentNotInit", Refusal(ui, Farm.ClusterKey));

                    farm.AddDevices();
                    Farm.Until(() => service.EquipmentStorage.Computer != null, 60, "équipements collectés");
                    Assert.Equal("serverUnknownGroup", Refusal(ui, "other:secret"));

                    farm.StopDock();
                    Farm.Until(() => !service.DockClient.Connected, 60, "client déconnecté");
                    Assert.Equal("clientDisconnected", Refusal(ui, Farm.ClusterKey));
                    // None of the refused attempts reached the server with the farm token id.
                    Assert.DoesNotContain(farm.Received("association"), m => (string)m["payload"]["clusterTokenId"] == "farm");

                    // Without a client key, a new uuid is made; then a second association is refused.
                    farm.StartDock();
                    Farm.Until(() => service.DockClient.Connected, 60, "client reconnecté");
                    int count = ui.Received("association").Count;
                    // With no keyClient, a new uuid is made: a GUID distinct from the computer's.
                    ui.Send("association", new Dictionary<string, object> { { "key", Farm.ClusterKey } });
                    Farm.Until(() => ui.Received("association").Count > count, 60, "réponse d'association");
                    Assert.True((bool)ui.Received("association").Last()["associated"]);
                    string uuid = (string)farm.Received("association").Last()["payload"]["uuid"];
                    Assert.True(Guid.TryParse(uuid, out Guid _) && uuid != Farm.ComputerUuid, uuid);
                    Assert.Equal("alreadyAssociated", Refusal(ui, Farm.ClusterKey));
                }
            }
        }

        [Fact]
        public void ConnectsAuthenticatesPingsAndReconnectsTellingTheInterface()
        {
            using (Farm farm = new Farm())
            {
                farm.Associate();
                ElvalixService service = farm.StartService();
                using (PipeClient ui = new PipeClient())
                {
                    JObject authentication = farm.WaitFor("authentication");
                    Assert.Equal(Farm.ComputerUuid, (string)authentication["payload"]["uuid"]);
                    Assert.Equal("token-id", (string)authentication["payload"]["tokenId"]);
                    Assert.Equal("token-secret", (string)authentication["payload"]["tokenSecret"]);
                    Farm.Until(() => service.DockClient.Authenticated, 30, "client authentifié");

                    farm.StopDock();
                    ui.WaitFor("sync_dock_client", m => (string)m["dock_client_status"] == "disconnected");
                    farm.StartDock();
                    // Two authentications, one for the first connection and one after
                    // reconnecting.
                    Farm.Until(() => farm.Received("authentication").Count == 2, 60, "authentification après reconnexion");
                    Farm.Until(() => service.DockClient.Authenticated, 30, "client authentifié de nouveau");
                    List<string> statuses = ui.Received("sync_dock_client").Select(m => (string)m["dock_client_status"]).ToList();
                    int disconnected = statuses.IndexOf("disconnected");
                    // After the drop, the status goes disconnected, connected, authenticated.
                    // Distinct folds the repeats.
                    Assert.Equal(new[] { "disconnected", "connected", "authenticated" }, statuses.Skip(disconnected).Distinct());

                    Farm.Until(() => farm.Received("ping").Count >= 2, 90, "deux pings");
                    List<JObject> pings = farm.Received("ping");
                    Assert.All(pings, p => Assert.False(string.IsNullOrEmpty((string)p["token"])));
                    double interval = ((DateTime)pings[1]["time"] - (DateTime)pings[0]["time"]).TotalSeconds;
                    // Pings carry a token and come about 30 s apart, and 28 to 32 s leaves room
                    // for timing.
                    Assert.InRange(interval, 28, 32);
                }
            }
        }

        [Fact]
        public void RefusedAuthenticationGivesStatusAuthenticateFailed()
        {
            using (Farm farm = new Farm())
            {
                farm.Associate();
                // Without dock-state.json the restarted test server no longer knows the tokens
                // Associate saved, so "token-id" is refused and no ping follows.
                File.Delete(Path.Combine(farm.Dir, "dock-state.json"));
                farm.RestartDock();
                ElvalixService service = farm.StartService();
                using (PipeClient ui = new PipeClient())
                {
                    ui.WaitFor("sync_dock_client", m => (string)m["dock_client_status"] == "authenticateFailed");
                    Assert.Equal("token-id", (string)farm.WaitFor("authentication")["payload"]["tokenId"]);
                    Assert.False(service.DockClient.Authenticated);
                    Assert.Empty(farm.Received("ping"));
                }
            }
        }

        [Fact]
        public void ServerTimeAtAuthenticationShiftsTheAlarmTimes()
        {
            using (Farm farm = new Farm("--clock-offset", "3600"))
            {
                farm.AddDevices();
                DateTime eventTime = DateTime.Now.AddMinutes(-10);
                eventTime = eventTime.AddTicks(-(eventTime.Ticks % TimeSpan.TicksPerSecond));
                farm.Sql("INSERT INTO SystemEvent (OID, Severity, MajorCode, MinorCode, EventTime) VALUES (1, 2, 10, 5, @p0)", eventTime);
                farm.Sql("INSERT INTO Alarm (OID, SourceId, SupportingData1) VALUES (1, 3, 'data')");
                farm.Associate();
                ElvalixService service = farm.StartService();

                Farm.Until(() => service.DockClient.Authenticated, 60, "client authentifié");
                // With the server an hour ahead, the interval is about -3600 s and alarm times are
                // shifted by +1 h, within 2 s.
                Assert.InRange(service.TimeManager.ServerToClientInterval.TotalSeconds, -3602, -3598);

                JObject alarm = (JObject)farm.WaitFor("statement.alarm.collect")["payload"]["alarms"].Single();
                DateTime expected = eventTime.AddHours(1).ToUniversalTime();
                Assert.InRange(((DateTime)alarm["throwAt"]).ToUniversalTime(), expected.AddSeconds(-2), expected.AddSeconds(2));
                Assert.Equal("10.5", (string)alarm["code"]);
            }
        }

        // The reason of the next association refusal sent to the interface.
        private static string Refusal(PipeClient ui, string key)
        {
            // The count is taken before sending, so index count is the answer to this send.
            int count = ui.Received("association").Count;
            ui.Send("association", new Dictionary<string, object> { { "key", key } });
            Farm.Until(() => ui.Received("association").Count > count, 60, "réponse d'association");
            JObject response = ui.Received("association")[count];
            Assert.False((bool)response["associated"]);
            return (string)response["error"];
        }

        private static daldenia.Config.Config LoadConfig(Farm farm)
        {
            daldenia.Core.Watchdog watchdog = new daldenia.Core.Watchdog();
            daldenia.Config.Config config = new daldenia.Config.Config(watchdog, new daldenia.Config.ConfigIO(watchdog, farm.AppDir));
            config.Load();
            return config;
        }
    }
}
