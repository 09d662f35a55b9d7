/*
 * Registers the "vnc.pipe.open" and "vnc.pipe.close" query actions on a client, and each one
 * drives the shared VNC object for a device named in the query. Opening is callback based: on
 * success the flux password is added to the response before it is sent, and on failure the
 * response is sent with the exception. An already running flux is treated as a success, using the
 * flux carried by the exception. Closing logs any failure and still sends the plain response.
 */
using daldenia.Core;
using daldenia.Dock.Request;
using daldenia.VNC;
using System;

namespace daldenia.Dock.Controller
{
    class VNCController : ClientController
    {
        private Watchdog Watchdog;
        private VNC.VNC VNC;

        public VNCController(Watchdog watchdog, VNC.VNC vnc)
        {
            Watchdog = watchdog;
            this.VNC = vnc;
        }

        protected void OpenPipeAction (ServerQuery query, ClientResponse response)
        {
            // A query without port or device returns here without sending any response.
            if (!query.Has("port") || !query.Has("device"))
            {
                return;
            }

            // int.Parse sits outside the try below, so a non-numeric port throws out of the action
            // instead of being sent back as an error.
            int port = int.Parse(query.Get("port").ToString());
            string device = query.Get("device").ToString();

            OpenFluxCallback success = delegate(VncFlux flux)
            {
                response.AddData("password", flux.Password);

                Client.SendResponse(response);
            };
            
            OpenFluxErrorCallback error = delegate (Exception e)
            {
                Client.SendResponse(response, e);
            };

            try
            {
                VNC.OpenFlux(device, port, success, error);
            }
            catch(AlreadyRunningException e)
            {
                // Reusing the success callback sends the existing flux's password, just as a fresh
                // open would.
                success(e.Flux);
            }
            catch(Exception e)
            {
                Client.SendResponse(response, e);
            }
        }

        protected void ClosePipeAction(ServerQuery query, ClientResponse response)
        {
            if(query.Has("device"))
            {
                string device = query.Get("device").ToString();

                try
                {
                    VNC.CloseFlux(device);
                }
                catch(Exception e)
                {
                    Watchdog.LogError(e);
                }
            }

            Client.SendResponse(response);
        }

        public override void Config(Client client)
        {
            client.AddQueryAction("vnc.pipe.open", OpenPipeAction);
            client.AddQueryAction("vnc.pipe.close", ClosePipeAction);
        }
    }
}
