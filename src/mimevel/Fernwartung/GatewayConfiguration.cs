namespace mimevel.Fernwartung
{
	internal static class GatewayConfiguration
	{
		/// <summary>
		/// Compile-time constant, so assemblies that reference it copy its value.
		/// </summary>
		internal const string Hostname = "relay.example";
	}
}
