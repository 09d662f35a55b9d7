/*
 * Registers "client.version.update" on the gateway. The action builds a Version from the query,
 * asks the Updater to launch it, and marks the query done, or passes any launch exception to the
 * query's error callback.
 */
using daldenia.Core;
using daldenia.Update;
using System;
using System.Collections.Generic;

namespace daldenia.Gateway.Controller
{
    class UpdateController : ServerController
    {
        private Watchdog Watchdog;
        private Updater Updater;

        public UpdateController(Watchdog watchdog, Updater updater)
        {
            Watchdog = watchdog;
            Updater = updater;
        }

        protected void UpdateVersionAction(Dictionary<string, object> datas, ServerQuery query)
        {
            if(!query.Has("version"))
            {
                // Without a version the query is neither marked done nor given an error.
                return;
            }

            // The Version constructor runs outside the try, so a malformed string throws from the
            // action.
            Version version = new Version((string)query.Get("version"));

            try
            {
                Updater.LaunchUpdate(version);
                query.Done(true);
            } catch(Exception error)
            {
                query.ErrorCallback(error);
            }
        }

        public override void Config(Gateway gateway)
        {
            gateway.AddQueryAction("client.version.update", UpdateVersionAction);
        }
    }
}
