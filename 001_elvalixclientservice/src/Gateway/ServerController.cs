/*
 * Base type whose Config receives the Gateway when Gateway.AddController adds it.
 */
namespace daldenia.Gateway
{
	public abstract class ServerController
	{
		protected Database.Database Database;

		protected ServerController()
		{
		}

		public abstract void Config(Gateway gateway);

	}
}
