using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
namespace RemoteSupport.Agent;
internal enum SasAvailability { Unavailable, Blocked, Allowed, Automatic }
interface ISasPolicyStore : IDisposable { object? Read(); void EnableServices(); void RemoveTemporaryValue(); }
