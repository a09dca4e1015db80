/*
 * Builds the host with every part registered, then runs it until shutdown.
 */
using Extractor.Host;

HostConfiguration.Build(args).Run();
