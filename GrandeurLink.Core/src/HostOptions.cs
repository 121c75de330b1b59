/*
 * Groups a host name, a port that defaults to 48765 and an optional bind address.
 */
using System.Net;

namespace GrandeurLink.Core;

public sealed record HostOptions(string HostName, int Port = 48765, IPAddress? BindAddress = null);
