/*
 * Shows an upgrade message by activating an animator and firing its Go trigger, then hides it
 * again after 1.3 seconds.
 */
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;

[SingletonLifeTime(LifeTime.Scene)]
public class UpgradeGo : MonoSingleton<UpgradeGo>
{
    [SerializeField] private Animator animator;
    [SerializeField] private TextMeshProUGUI upgradeTextMeshPro;
    private static readonly int GoHash = Animator.StringToHash("Go");
    
    public async UniTask PlayGoAnimationAsync(string upgradeText)
    {
        if (string.IsNullOrEmpty(upgradeText))
        {
            return;
        }
        upgradeTextMeshPro.text = upgradeText;
        animator.gameObject.SetActive(true);
        
        animator.SetTrigger(GoHash);
        // Unscaled time keeps the delay independent of Time.timeScale; destroying this object
        // cancels the wait before the hide.
        await UniTask.WaitForSeconds(1.3f, ignoreTimeScale: true, cancellationToken: destroyCancellationToken);
        animator.gameObject.SetActive(false);
    }
} 
