/*
 * Shows floating NPC text on all clients, whichever side makes the request. The host calls the
 * client RPC directly, while a client goes through a server command that then calls it. The RPC
 * takes a pooled text object of the requested style, sets its string and places it. Both prefabs
 * are loaded in Awake, so requests depend on Awake having run first. The local variant skips the
 * network, so only this machine sees the text.
 */
using CyvaVan.Util;
using UnityEngine;
using Mirror;
using UnityEngine.AddressableAssets;

[SingletonLifeTime(LifeTime.Scene)]
public class NPCTextManager : NetworkSingleton<NPCTextManager>
{
    private NPCText _shoutTextGameObject;

    private NPCText _textGameObject;

    protected override void Awake()
    {
        base.Awake();

        // WaitForCompletion blocks until the asset loads, so the prefab references exist when
        // Awake returns.
        var textPrefab = Addressables.LoadAssetAsync<GameObject>("NPCText_Prefab").WaitForCompletion();
        _textGameObject = textPrefab.GetComponent<NPCText>();

        var shoutTextPrefab = Addressables.LoadAssetAsync<GameObject>("NPCTextShout_Prefab").WaitForCompletion();
        _shoutTextGameObject = shoutTextPrefab.GetComponent<NPCText>();
    }

    private NPCText GetNPCText()
    {
        // The prefab's GameObject serves as the key passed to the pool.
        return
         PoolManager.Get<GameObject>(_textGameObject.gameObject).GetComponent<NPCText>();
    }

    private NPCText GetNPCTextShout()
    {
        return
         PoolManager.Get<GameObject>(_shoutTextGameObject.gameObject).GetComponent<NPCText>();
    }

    private NPCText GetNPCTextByType(NPCTextType npcTextType)
    {
        // Any unmatched value, such as an unexpected int cast from the network, falls back to the
        // normal style.
        return npcTextType switch
        {
            NPCTextType.Normal => GetNPCText(),
            NPCTextType.Shout => GetNPCTextShout(),
            _ => GetNPCText()
        };
    }

    /// <summary>
    /// The text is wrapped in NetworkStringData so it can cross the network, and the enum is sent
    /// as an int.
    /// </summary>
    public void CreateNPCText<T>(Vector3 pos, T text, NPCTextType npcTextType = NPCTextType.Normal) where T : struct, INetworkString
    {
        if (isServer)
        {
            RpcCreateNPCText(pos, NetworkStringData.From(text), (int)npcTextType);
        }
        else
        {
            CmdCreateNPCText(pos, NetworkStringData.From(text), (int)npcTextType);
        }
    }

    /// <summary>
    /// Same routing as the overload above, with length passed through to NPCText.SetText.
    /// </summary>
    public void CreateNPCText<T>(Vector3 pos, T text, float length, NPCTextType npcTextType = NPCTextType.Normal) where T : struct, INetworkString
    {
        if (isServer)
        {
            RpcCreateNPCText(pos, NetworkStringData.From(text), length, (int)npcTextType);
        }
        else
        {
            CmdCreateNPCText(pos, NetworkStringData.From(text), length, (int)npcTextType);
        }
    }

    /// <summary>
    /// Setting requiresAuthority to false lets any client call this on the scene object without
    /// owning it.
    /// </summary>
    [Command(requiresAuthority = false)]
    public void CmdCreateNPCText(Vector3 pos, NetworkStringData text, int npcTextType)
    {
        RpcCreateNPCText(pos, text, npcTextType);
    }

    [Command(requiresAuthority = false)]
    public void CmdCreateNPCText(Vector3 pos, NetworkStringData text, float length, int npcTextType)
    {
        RpcCreateNPCText(pos, text, length, npcTextType);
    }

    /// <summary>
    /// Runs on each client, where the int is cast back to NPCTextType to choose the style.
    /// </summary>
    [ClientRpc]
    public void RpcCreateNPCText(Vector3 pos, NetworkStringData text, int npcTextType)
    {
        var npcText = GetNPCTextByType((NPCTextType)npcTextType);
        // Reached when the pooled object has no NPCText component; nothing is shown.
        if (npcText == null)
        {
            Debug.LogError($"Failed to create NPC text: NPCText component not found for type {(NPCTextType)npcTextType}");
            return;
        }

        npcText.SetText(text.GetString());
        npcText.transform.position = pos;
    }

    [ClientRpc]
    public void RpcCreateNPCText(Vector3 pos, NetworkStringData text, float length, int npcTextType)
    {
        var npcText = GetNPCTextByType((NPCTextType)npcTextType);
        if (npcText == null)
        {
            Debug.LogError($"Failed to create NPC text: NPCText component not found for type {(NPCTextType)npcTextType}");
            return;
        }

        npcText.SetText(text.GetString(), length);
        npcText.transform.position = pos;
    }

    /// <summary>
    /// Unlike CreateNPCText, this sends no command or RPC, so other players never see the text.
    /// </summary>
    public void CreateLocalNPCText<T>(Vector3 pos, T text, float length, NPCTextType npcTextType = NPCTextType.Normal) where T : struct, INetworkString
    {
        var npcText = GetNPCTextByType(npcTextType);
        if (npcText == null)
        {
            Debug.LogError($"Failed to create local NPC text: NPCText component not found for type {npcTextType}");
            return;
        }

        npcText.SetText(NetworkStringData.From(text).GetString(), length);
        npcText.transform.position = pos;
    }
}
