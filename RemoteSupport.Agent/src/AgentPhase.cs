/*
 * Declares the nine AgentPhase values, Idle through Reconnecting, numbered zero upward.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Forms;
namespace RemoteSupport.Agent;
internal enum AgentPhase { Idle, Code, Approval, Connecting, Ready, Paused, Offline, Sharing, Reconnecting }
