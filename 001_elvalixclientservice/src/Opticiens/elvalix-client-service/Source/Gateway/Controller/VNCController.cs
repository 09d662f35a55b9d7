using daldenia.Core;
using daldenia.Core.Logger;
using daldenia.VNC;
using System;
using System.Collections.Generic;

namespace daldenia.Gateway.Controller
{
    class VNCController : ServerController
    {
        private Watchdog Watchdog;
        private VNC.VNC VNC;

        public VNCController(Watchdog watchdog, VNC.VNC vnc)
        {
            Watchdog = watchdog;
            this.VNC = vnc;
        }

        protected void OpenPipeAction (Dictionary<string, object> datas, ServerQuery query)
        {
            if (!query.Has("port") || !query.Has("device"))
            {
                return;
            }

            int port = int.Parse(query.Get("port").ToString());
            string device = query.Get("device").ToString();

            query.Async();

            OpenFluxCallback success = delegate(VncFlux flux)
            {
                query.Add("password", flux.Password);

                query.AsyncDoneCallback(true);
            };
            
            OpenFluxErrorCallback error = delegate (Exception e)
            {
                query.ErrorCallback(e);
            };

            try
            {
                VNC.OpenFlux(device, port, success, error);
            }
            catch(AlreadyRunningException e)
            {
                success(e.Flux);
            }
            catch(Exception e)
            {
                query.ErrorCallback(e);
            }
        }

        protected void ClosePipeAction(Dictionary<string, object> datas, ServerQuery query)
        {
            if(query.Payload.ContainsKey("device"))
            {
                string device = query.Payload["device"].ToString();

                try
                {
                    VNC.CloseFlux(device);
                }
                catch(Exception e)
                {
                    Watchdog.LogError(e);
                }
            }

            query.AsyncDoneCallback(true);
        }

        public override void Config(Gateway gateway)
        {
            gateway.AddQueryAction("vnc.pipe.open", OpenPipeAction);
            gateway.AddQueryAction("vnc.pipe.close", ClosePipeAction);
        }
    }
}
