// Stand-in for the client of the backup agent service: disconnected until Init(); the running backups are
// the names listed in AGENT_STUB_RUNNING_BACKUPS (comma-separated), none when it is unset.
using System;
using System.Collections.Generic;
namespace VALSAFENOnlineBackup.Client.Library {
	public sealed class AgentServiceClient {
		public static readonly AgentServiceClient Instance = new AgentServiceClient();
		public Boolean IsDisconnected { get; private set; } = true;
		public void Init() {
			IsDisconnected = false;
		}
		public IEnumerable<String> RunningBackups {
			get { return ( Environment.GetEnvironmentVariable( "AGENT_STUB_RUNNING_BACKUPS" ) ?? "" ).Split( new[] { ',' }, StringSplitOptions.RemoveEmptyEntries ); }
		}
	}
}
