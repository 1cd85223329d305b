/*
 * Turns the agent's state flags into the phase, title, description and badge shown to the user,
 * and builds the list of permissions a session grants. Resolve checks the flags in a fixed order,
 * and the first one that matches wins.
 */
namespace RemoteSupport.Agent;
internal sealed record AgentPresentation(AgentPhase Phase, string Title, string Description, string Badge){
    /// <summary>
    /// The order sets priority. With unattended false, hasCode true and connecting true, the result
    /// is Code, not Connecting. The checks for connected, paused and desktopAllowed are reached
    /// only when unattended is true, because a false value returns Idle first. Only a mode of
    /// exactly "control" gets the control wording; any other value reads as view only.
    /// </summary>
    internal static AgentPresentation Resolve(bool unattended,bool sharing,bool recovering,bool approval,bool hasCode,bool connecting,bool connected,bool paused,bool desktopAllowed,string technician,string mode){
        if(recovering)return new(AgentPhase.Reconnecting,"Reconnecting…","Sharing and control are paused. You can end the session at any time.","Paused");
        if(sharing)return new(AgentPhase.Sharing,"Session in progress",technician+(mode=="control"? " can view and control your screen." : " can view your screen. View only."),"Sharing");
        if(approval)return new(AgentPhase.Approval,"Allow this connection?","Only approve a technician you are expecting.","Approval needed");
        if(hasCode&&!unattended)return new(AgentPhase.Code,"Ready when you are","Give this code to your technician. Keep AlviLor open.","Not sharing");
        if(connecting)return new(AgentPhase.Connecting,"Connecting…","Your screen is not being shared.","Connecting");
        if(!unattended)return new(AgentPhase.Idle,"Get help with your device","Get a code to share with your technician.","Not sharing");
        if(!connected)return new(AgentPhase.Offline,"Connecting to your company…","Remote access is unavailable until the connection is restored.","Offline");
        if(paused||!desktopAllowed)return new(AgentPhase.Paused,"Remote access is paused","Your company cannot connect to this desktop right now.","Paused");
        return new(AgentPhase.Ready,"Ready for support","Your company can connect to this computer when you need help.","Ready");
    }
    /// <summary>
    /// The mode line always comes first. Monitor switching does not depend on mode, but the
    /// clipboard, file and administrator lines appear only in control mode. For example, mode
    /// "view" with monitors and clipboard both true gives two entries, separated by a blank line.
    /// </summary>
    internal static string Permissions(string mode,bool monitors,bool clipboard,bool files,bool administrator){
        var lines=new System.Collections.Generic.List<string>{mode=="control"?"View your screen and control your mouse and keyboard.":"View your screen only. No mouse or keyboard control."};
        if(monitors)lines.Add("Switch between your displays, one at a time.");
        if(mode=="control"&&clipboard)lines.Add("Read and change text on your clipboard.");
        if(mode=="control"&&files)lines.Add("Save files to Downloads\\AlviLor and send files selected on this computer.");
        if(mode=="control"&&administrator)lines.Add("Control applications running with administrator rights.");
        return string.Join("\n\n",lines);
    }
}
