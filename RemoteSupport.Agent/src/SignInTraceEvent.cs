/*
 * Declares eleven sign-in trace event values, Started through PreparationSent.
 */
using System.IO.Pipes;
using System.Security.Principal;
namespace RemoteSupport.Agent;
internal enum SignInTraceEvent { Started, HelperReady, TransitionNotice, HelperStopped, HelperFailed, HelperPipeClosed, HelperExiting, Confirming, HandoverPrevented, PreparationRequested, PreparationSent }
