/*
 * Shows one required item's icon and a collected/needed count taken from the same index of a
 * session's NeededItems and CollectedItems. Once the collected amount reaches the needed amount,
 * the element fades to half opacity. Awake caches the CanvasGroup before OnEnable uses it, and
 * OnEnable restores full opacity whenever the element is re-enabled.
 */
using Cysharp.Text;
using Data.Items;
using CyvaVan.Data;
using LitMotion;
using LitMotion.Extensions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RequiredItemStackUI : MonoBehaviour
{
    [SerializeField] private Image icon;
    [SerializeField] private TMP_Text amountText;
    
    private CanvasGroup _canvasGroup;
    
    private void Awake()
    {
        _canvasGroup = GetComponent<CanvasGroup>();
    }
    
    private void OnEnable()
    {
        _canvasGroup.alpha = 1;
    }
    public void SetItemStack(ItemCollectSession session, int index)
    {
        var needStack = session.NeededItems[index];
        var collectStack = session.CollectedItems[index];
        
        icon.enabled = true;
        amountText.enabled = true;
        
        var item = Database.Search<Data.Items.Item>(needStack.Id);
        icon.sprite = item.Icon;
        amountText.text = ZString.Format("{0}/{1}", collectStack.Amount, needStack.Amount);
        UpdateCompletedState(needStack, collectStack);
    }
    
    private void UpdateCompletedState(ItemStack needStack,  ItemStack collectStack)
    {
        // Only a met or exceeded need dims the element: 3/3 or 4/3 fades, while 2/3 returns and
        // stays opaque.
        if (needStack.Amount > collectStack.Amount)
        {
            return;
        }
        
        if (!_canvasGroup)
        {
            return;
        }
        
        // Fades alpha from 1 to 0.5 over 0.3 seconds, with the motion tied to the CanvasGroup
        // through AddTo.
        LMotion.Create(1f, 0.5f, 0.3f).BindToAlpha(_canvasGroup).AddTo(_canvasGroup);
    }
}
