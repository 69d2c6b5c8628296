/*
 * Shows a vault's ore count as a sprite tag and an amount, in red once it reaches the maximum. It
 * subscribes to amount changes and also rewrites the text every frame from the current value.
 */
using Cysharp.Text;
using TMPro;
using UnityEngine;

public class VaultText : MonoBehaviour
{
    [SerializeField]
    private Vault vault;
    
    private TMP_Text _text;
    
    
    private void Awake()
    {
        _text = GetComponent<TMP_Text>();
        vault.ResourceAmount.Subscribe(OnChanged);
        // Shows zero until the first Update reads the real amount.
        OnChanged(0);
    }
    
    private void Update()
    {
        OnChanged(vault.ResourceAmount.Value);
    }
    
    private void OnChanged(int amount)
    {
        _text.text = ZString.Format("<sprite name=\"Ore\">x{0}", amount);
        // With a maximum of 10, an amount of 10 is red and 9 is white.
        _text.color = (amount >= vault.MaxResourceAmount.Value) ? Color.red : Color.white;
    }
}
