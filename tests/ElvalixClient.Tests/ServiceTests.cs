using System;
using System.IO.Pipes;
using Xunit;

namespace ElvalixClient.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartsReachesTheDatabaseAndTheServerThenStops()
        {
            using (Farm farm = new Farm())
            {
                farm.AddDevices();
                farm.Associate();
                daldenia.ElvalixService service = farm.StartService();

                Farm.Until(() => service.Database.Ready, 30, "base de données prête");
                Farm.Until(() => service.DockClient.Authenticated, 60, "client authentifié");
                using (PipeClient ui = new PipeClient())
                {
                    ui.Send("initialization");
                    Assert.Equal("2013.1.0", (string)ui.WaitFor("initialization")["database_version"]);

                    // Two requests in one write: both are answered.
                    ui.Send("initialization", null, false);
                    ui.Send("initialization");
                    // Three answers: the first request's and the two from the combined write.
                    Farm.Until(() => ui.Received("initialization").Count == 3, 30, "deux réponses de plus");
                }
                farm.StopService();

                Assert.Equal(daldenia.Dock.ClientStatus.Disconnected, service.DockClient.Status);
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", daldenia.Pipe.Server.PIPE_NAME, PipeDirection.InOut))
                {
                    // Once the service has stopped, nothing listens on the pipe, so connecting
                    // fails within 1000 ms.
                    Assert.ThrowsAny<Exception>(() => pipe.Connect(1000));
                }
            }
        }
    }
}
