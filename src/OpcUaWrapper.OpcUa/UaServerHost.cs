/*
 * Runs the mirroring OPC UA server as a hosted service. Start loads the saved tag selection,
 * browses the DA server for a fresh tag tree, and builds the SDK configuration from options. It
 * then makes sure an application certificate exists and starts a `MirrorServer`, which creates its
 * node manager inside the SDK start. Stop shuts the server down and clears the reference, so
 * `Server` is only non-null between a successful start and a stop.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Opc.Ua;
using Opc.Ua.Configuration;
using Opc.Ua.Server;
using OpcUaWrapper.Core.Abstractions;
using OpcUaWrapper.Core.Domain;
using OpcUaWrapper.Core.Options;

namespace OpcUaWrapper.OpcUa;

public sealed class UaServerHost : IHostedService
{
    private readonly OpcUaOptions _opts;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IOpcDaClient _daClient;
    private readonly ISelectionStore _selectionStore;
    private readonly ILogger<UaServerHost> _log;
    private MirrorServer _server;

    public UaServerHost(IOptions<OpcUaOptions> opts, IOpcDaClient daClient, ISelectionStore selectionStore, ILogger<UaServerHost> log, ILoggerFactory loggerFactory)
    {
        _opts = opts.Value;
        _daClient = daClient;
        _selectionStore = selectionStore;
        _log = log;
        _loggerFactory = loggerFactory;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        // Without a saved selection the host throws here, before any browse or certificate work.
        var selection = await _selectionStore.LoadAsync(ct)
            ?? throw new InvalidOperationException("No selection available for UA server.");

        // The tree is browsed anew on every start, so the UA address space reflects the DA server
        // as it is at that time.
        var tree = await _daClient.BrowseAsync(ct);
        var app = new ApplicationInstance
        {
            ApplicationName = _opts.ApplicationName,
            ApplicationType = ApplicationType.Server,
            ApplicationConfiguration = BuildConfig()
        };
        // Runs silently, without prompting, and asks for at least a 2048-bit key. It has to finish
        // before `Start` because the server uses this certificate to open its secured endpoint.
        await app.CheckApplicationInstanceCertificate(true, 2048);

        _server = new MirrorServer(tree, selection, _daClient, _loggerFactory);
        // `Start` triggers `CreateMasterNodeManager`, so `_server.NodeManager` is set only once
        // this await returns.
        await app.Start(_server);
        _log.LogInformation("UA server listening at {Endpoint}", _opts.EndpointUrl);
    }

    public Task StopAsync(CancellationToken ct)
    {
        // The null-conditional call lets a stop run without error even if start failed or never
        // ran.
        _server?.Stop();
        _server = null;
        return Task.CompletedTask;
    }

    public MirrorServer Server => _server;

    private ApplicationConfiguration BuildConfig()
    {
        // With machine name `HOST1` and application name `Mirror`, the URI becomes
        // `urn:HOST1:Mirror`. The four PKI folders all sit under `PkiBasePath`.
        return new ApplicationConfiguration
        {
            ApplicationName = _opts.ApplicationName,
            ApplicationUri = "urn:" + System.Environment.MachineName + ":" + _opts.ApplicationName,
            ApplicationType = ApplicationType.Server,
            SecurityConfiguration = new SecurityConfiguration
            {
                ApplicationCertificate = new CertificateIdentifier
                {
                    StoreType = "Directory",
                    StorePath = System.IO.Path.Combine(_opts.PkiBasePath, "own"),
                    SubjectName = "CN=" + _opts.ApplicationName
                },
                TrustedIssuerCertificates = new CertificateTrustList
                {
                    StoreType = "Directory",
                    StorePath = System.IO.Path.Combine(_opts.PkiBasePath, "issuer")
                },
                TrustedPeerCertificates = new CertificateTrustList
                {
                    StoreType = "Directory",
                    StorePath = System.IO.Path.Combine(_opts.PkiBasePath, "trusted")
                },
                RejectedCertificateStore = new CertificateTrustList
                {
                    StoreType = "Directory",
                    StorePath = System.IO.Path.Combine(_opts.PkiBasePath, "rejected")
                },
                AutoAcceptUntrustedCertificates = false,
                AddAppCertToTrustedStore = true
            },
            TransportQuotas = new TransportQuotas
            {
                OperationTimeout = 15000
            },
            ServerConfiguration = new ServerConfiguration
            {
                BaseAddresses = { _opts.EndpointUrl },
                SecurityPolicies = { new ServerSecurityPolicy { SecurityMode = MessageSecurityMode.SignAndEncrypt, SecurityPolicyUri = "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256" } },
                UserTokenPolicies = { new UserTokenPolicy(UserTokenType.Anonymous) },
                MinRequestThreadCount = 5,
                MaxRequestThreadCount = 100,
                MaxQueuedRequestCount = 200
            },
            TraceConfiguration = new TraceConfiguration()
        };
    }
}
