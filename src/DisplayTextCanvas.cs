/*
 * A network relay for display texts. Each client RPC looks up the preset for the TextType, takes
 * its builder, swaps in the received data and builds the text locally. CmdPresetBuild accepts
 * calls from any client because it needs no authority, and it rebroadcasts through RpcBuild to all
 * clients.
 */
using Mirror;
using UnityEngine;

public class DisplayTextCanvas : NetworkBehaviour
{
    [ClientRpc]
    public void RpcBuild(TextType textType, DisplayTextData textData)
    {
        var preset = DisplayTextUtility.GetPreset(textType);
        var textBuilder = preset.GetBuilder();
        
        // The builder is a struct, so the result is reassigned; the preset's type and animation
        // stay while its data is replaced.
        textBuilder = textBuilder.SetTextData(textData);
        
        textBuilder.Build();
    }
    
    [TargetRpc]
    public void TargetBuild(NetworkConnectionToClient target, TextType textType, DisplayTextData textData)
    {
        var preset = DisplayTextUtility.GetPreset(textType);
        var textBuilder = preset.GetBuilder();
        
        textBuilder = textBuilder.SetTextData(textData);
        
        textBuilder.Build();
    }
    
    [ClientRpc]
    public void TargetBuild(int playerId, TextType textType, DisplayTextData textData)
    {
        // The RPC reaches every client, and each one ignores it unless its local player id
        // matches.
        if (LocalPlayer.Player.PlayerObjectController.PlayerId != playerId) return;
        
        var preset = DisplayTextUtility.GetPreset(textType);
        var textBuilder = preset.GetBuilder();

        textBuilder = textBuilder.SetTextData(textData);
        
        textBuilder.Build();
    }
    
    [Command(requiresAuthority = false)]
    public void CmdPresetBuild(TextType textType, DisplayTextData textData)
    {
        RpcBuild(textType, textData);
    }
}
