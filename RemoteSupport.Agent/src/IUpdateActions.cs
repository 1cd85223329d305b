/*
 * Declares update steps: save phase, back up, stop, install, start, health check, restore.
 */
using Microsoft.Win32;
using RemoteSupport.Shared;
namespace RemoteSupport.Agent;
interface IUpdateActions { void SavePhase(string phase); void Backup(); void Stop(); void Install(); void Start(); bool Healthy(bool restored); void Restore(); }
