/*
 * Declares three enums: twelve transition reasons, four transition results and eight destination
 * reasons, each numbered from zero in declaration order.
 */
using System.IO.Pipes;
using System.Security.Principal;
using Microsoft.Win32;
namespace RemoteSupport.Agent;
internal enum SignInTransitionReason { Pending, Confirmed, PermissionLost, Cancelled, InvalidTarget, InvalidClock, InvalidDeadline, SessionChanged, Disconnected, Relocked, TimedOut, SessionReassigned }
internal enum SignInTransitionResult { Waiting, Unlocked, Stopped, TimedOut }
internal enum DestinationReason { Disabled, OriginalPresent, StateUnavailable, Waiting, Ambiguous, AlreadyActive, CompanionUnavailable, Ready }
