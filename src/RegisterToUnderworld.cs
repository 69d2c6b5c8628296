/*
 * Registers this object with the Underworld singleton on Start and unregisters it on destroy. It
 * uses its NetworkIdentity when one is present and the GameObject otherwise.
 */
using Floor;
using Mirror;
using UnityEngine;

public class RegisterToUnderworld : MonoBehaviour
{
    private NetworkIdentity _networkIdentity;

    private void Awake()
    {
        _networkIdentity = GetComponent<NetworkIdentity>();
    }

    private void Start()
    {
        if (!Underworld.Instance) return;
        // Objects carrying an Item or LivingEntity are skipped.
        if (TryGetComponent(out Item _)) return;
        if (TryGetComponent(out LivingEntity _)) return;

        if (_networkIdentity != null)
        {
            Underworld.Instance.RegisterNetworkObject(_networkIdentity);
        }
        else
        {
            Underworld.Instance.RegisterObject(gameObject);
        }
    }

    private void OnDestroy()
    {
        // Picks the same identity-or-object path as Start, since _networkIdentity is fixed in
        // Awake.
        if (!Underworld.Instance) return;

        if (_networkIdentity != null)
        {
            Underworld.Instance.UnregisterNetworkObject(_networkIdentity);
        }
        else
        {
            Underworld.Instance.UnregisterObject(gameObject);
        }
    }
}
