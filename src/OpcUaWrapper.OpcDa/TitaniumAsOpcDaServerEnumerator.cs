/*
 * Lists the OPC DA servers on a host, running each enumeration on its own new STA thread after the
 * shared bootstrap. The task completes with the server list or with the exception thrown.
 */
using System.Threading;
using System.Threading.Tasks;
using OpcUaWrapper.Core.Abstractions;
using OpcUaWrapper.Core.Domain;
using TitaniumAS.Opc.Client.Common;


namespace OpcUaWrapper.OpcDa;

public sealed class TitaniumAsOpcDaServerEnumerator : IOpcDaServerEnumerator
{
    public Task<IReadOnlyList<OpcDaServerInfo>> EnumerateAsync(string? host, CancellationToken ct)
    {
        var tcs = new TaskCompletionSource<IReadOnlyList<OpcDaServerInfo>>(TaskCreationOptions.RunContinuationsAsynchronously);
        var t = new Thread(() =>
        {
            try
            {
                TitaniumAsBootstrap.EnsureInitialized();
                var result = new OpcServerEnumeratorAuto()
                    .Enumerate(host, OpcServerCategory.OpcDaServers)
                    .Select(d => new OpcDaServerInfo(d.ProgId ?? "", d.VendorIndependentProgId ?? "", d.UserType ?? ""))
                    .ToArray();
                tcs.TrySetResult(result);
            }
            catch (Exception ex) { tcs.TrySetException(ex); }
        })
        { IsBackground = true, Name = "OpcDa-Enum-STA" };
        t.TrySetApartmentState(ApartmentState.STA);
        t.Start();
        return tcs.Task;
    }
}
