using System;
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using R3;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Steam.UI
{
	public class LeaderboardMemberEntryUI : MonoBehaviour
	{
		private static readonly LazyAddressable<Sprite> DefaultProfileSprite1 = new ("PlayerIcons_1");
		private static readonly LazyAddressable<Sprite> DefaultProfileSprite2 = new ("PlayerIcons_2");
		private static readonly LazyAddressable<Sprite> DefaultProfileSprite3 = new ("PlayerIcons_3");
		private static readonly LazyAddressable<Sprite> DefaultProfileSprite4 = new ("PlayerIcons_4");

		[SerializeField] private Image memberProfileImage;
		[SerializeField] private TMP_Text memberNameText;

		public readonly ReactiveProperty<Friend?> TeamMember = new (null);
		
		private bool _isVisible;
		private bool _profileImageLoaded;
		private Friend? _currentMember;
		private CancellationSource _cancellationSource = new ();
		private int _botNumber;

		public void SetIndex(int siblingIndex, int botNumber)
		{
			_botNumber = botNumber;
			transform.SetSiblingIndex(siblingIndex);
			
			// Update display if still a bot
			if (_currentMember == null)
			{
				UpdateBotDisplay();
			}
		}

		private void Start()
		{
			TeamMember.Subscribe(OnTeamMemberChanged).AddTo(this);
		}

		private void OnEnable()
		{
			_isVisible = false;
			_profileImageLoaded = false;
		}

		public void ResetMemberEntry()
		{
			_cancellationSource.Cancel();
			
			_isVisible = false;
			_profileImageLoaded = false;
			_currentMember = null;
			// Only sprites named by SetProfileImageAsync are destroyed; the default bot icons are
			// shared addressables and must survive.
			if (memberProfileImage.sprite != null && memberProfileImage.sprite.name.StartsWith("SteamAvatar_"))
			{
				Destroy(memberProfileImage.sprite.texture);
				Destroy(memberProfileImage.sprite);
				memberProfileImage.sprite = null;
			}
		}

		private void Update()
		{
			if (!_isVisible)
			{
				if (IsVisibleInViewport())
				{
					_isVisible = true;
					OnBecameVisible();
				}
			}
			else
			{
				if (!IsVisibleInViewport())
				{
					_isVisible = false;
				}
			}
		}

		private bool IsVisibleInViewport()
		{
			if (!gameObject.activeInHierarchy) return false;
            
			var rectTransform = transform as RectTransform;
			if (rectTransform == null) return false;

			var canvas = GetComponentInParent<Canvas>();
			if (canvas == null) return false;

			Vector3 viewportPos;
			if (canvas.worldCamera != null)
				viewportPos = canvas.worldCamera.WorldToViewportPoint(rectTransform.position);
			else if (Camera.main != null)
				viewportPos = Camera.main.WorldToViewportPoint(rectTransform.position);
			else
				viewportPos = Vector3.zero;

			// A 0.1 margin past each viewport edge counts as visible, so avatars start loading
			// just before the row scrolls in. With no camera the point is (0,0,0), which passes.
			return viewportPos.x is >= -0.1f and <= 1.1f && viewportPos.y is >= -0.1f and <= 1.1f;
		}

		private void OnBecameVisible()
		{
			// Load profile image when entry becomes visible
			if (!_profileImageLoaded && _currentMember != null)
			{
				LoadProfileImageAsync(_currentMember.Value).Forget();
			}
		}

		private void OnTeamMemberChanged(Friend? member)
		{
			// Cancelling first stops an avatar load still in flight for the previous member from
			// replacing the new display.
			if (member == null)
			{
				_cancellationSource.Cancel();
				UpdateBotDisplay();
			}
			else
			{
				_cancellationSource.Cancel();
				UpdateMemberDisplayAsync(member.Value).Forget();
			}
		}

		private void UpdateBotDisplay()
		{
			memberNameText.text = $"Bot {_botNumber}";
			memberNameText.color = Color.gray;
			
			// Clear any existing Steam avatar
			if (memberProfileImage.sprite != null && memberProfileImage.sprite.name.StartsWith("SteamAvatar_"))
			{
				Destroy(memberProfileImage.sprite.texture);
				Destroy(memberProfileImage.sprite);
			}
			
			// Set appropriate default bot icon
			memberProfileImage.sprite = _botNumber switch
			{
				1 => DefaultProfileSprite1.Value,
				2 => DefaultProfileSprite2.Value,
				3 => DefaultProfileSprite3.Value,
				4 => DefaultProfileSprite4.Value,
				_ => null,
			};
		}

		/// <summary>
		/// Not cancellable: after RequestInfoAsync the name and colour are written only if this
		/// member is still the current team member.
		/// </summary>
		private async UniTask UpdateMemberDisplayAsync(Friend member)
		{
			await member.RequestInfoAsync();
			
			var current = TeamMember.Value;
			if (current == null || current.Value.Id != member.Id)
			{
				return;
			}
			
			// Token is already cancelled in OnTeamMemberChanged before calling this
			// No need to check HasBeenCanceled here since we want to complete updates
			
			memberNameText.text = member.Name;
			bool isLocalPlayer = member.Id == SteamClient.SteamId;
			memberNameText.color = isLocalPlayer ? Color.yellow : Color.white;
			
			// Store member for lazy loading
			_currentMember = member;
			_profileImageLoaded = false;
			
			// Only load profile image if already visible
			if (_isVisible)
			{
				LoadProfileImageAsync(member).Forget();
			}
		}

		private async UniTask LoadProfileImageAsync(Friend friend)
		{
			if (_profileImageLoaded) return;
			
			// The old source is cancelled and replaced before its token is taken, so a load started
			// here checks a fresh token.
			_cancellationSource.Cancel();
			_cancellationSource = new ();
			await SetProfileImageAsync(friend, _cancellationSource.Token);
			// Set even when the load returned early, so a failed or skipped avatar is not retried
			// until the entry is reset or re-enabled.
			_profileImageLoaded = true;
		}

		private async UniTask SetProfileImageAsync(Friend friend, System.Threading.CancellationToken cancellationToken)
		{
			var avatarImage = await friend.GetMediumAvatarAsync();
			
			// Checked after the await because the member may have changed while the avatar was
			// being fetched.
			if (cancellationToken.IsCancellationRequested)
			{
				return;
			}
			
			if (avatarImage == null)
			{
				Debug.LogWarning($"Failed to load avatar for user {friend.Name}");
				return;
			}

			uint width = avatarImage.Value.Width;
			uint height = avatarImage.Value.Height;

			var texture = LeaderboardEntryUI.GetAvatarTexture(width, height, avatarImage.Value);
			
			// Name texture uniquely
			texture.name = $"SteamAvatar_{friend.Name}_{friend.Id}";

			// Create sprite
			var finalSprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
			finalSprite.name = texture.name;

			// Clear old sprite before applying new one
			if (memberProfileImage.sprite != null && memberProfileImage.sprite.name.StartsWith("SteamAvatar_"))
			{
				// The old avatar's texture and sprite were created here and belong to this entry,
				// so both are destroyed to avoid leaking them.
				Destroy(memberProfileImage.sprite.texture);
				Destroy(memberProfileImage.sprite);
			}
			
			// Apply new sprite
			memberProfileImage.sprite = finalSprite;
		}
	}
}
