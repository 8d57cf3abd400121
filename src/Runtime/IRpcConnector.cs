/*
 * Opens a transport and returns the stream an Endpoint talks over.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace ALBELOR.RPC.Runtime;

public interface IRpcConnector : IDisposable
{
	Task<Stream> Connect();
}
