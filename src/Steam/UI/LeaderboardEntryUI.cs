/*
 * Renders one leaderboard row. Setting `LeaderboardEntry` to null shows N/A placeholders and
 * clears the member rows and avatar. A value starts an async update that fetches player info,
 * fills in rank, name and time, highlights the local player and fills four pooled member slots.
 * The avatar loads only once the row is seen in the viewport, which `Update` checks every frame.
 * `_entryVersion` drops updates that finish after a newer entry arrived, and `_cancellationSource`
 * stops avatar loads for a replaced player.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using R3;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;
using Color = UnityEngine.Color;

namespace Steam.UI
{
    public class LeaderboardEntryUI : MonoBehaviour
    {
        [SerializeField] private LeaderboardMemberEntryUI originalMemberEntryUI;
        [SerializeField] private RawImage userProfileImage;

        [SerializeField] private TMP_Text rankText;
        [SerializeField] private TMP_Text userNameText;
        [FormerlySerializedAs("userFloorText")] [SerializeField] private TMP_Text userTimeText;
        
        private Texture2D _profileTexture;
        /// <summary>
        /// Replaced with a new source after each `Cancel`, so a later load gets a token that is not
        /// cancelled.
        /// </summary>
        private CancellationSource _cancellationSource = new();
        private readonly List<LeaderboardMemberEntryUI> _memberEntryUIs = new();
        /// <summary>
        /// Remembered across frames so `OnBecameVisible` fires only on the change from hidden to
        /// visible.
        /// </summary>
        private bool _isVisible;
        private bool _profileImageLoaded;
        /// <summary>
        /// The player whose avatar should load when the row becomes visible. It is null until an
        /// update completes.
        /// </summary>
        private Friend? _currentPlayer;
        /// <summary>
        /// Incremented on every entry change. An update captures it before awaiting and stops if it
        /// changed meanwhile.
        /// </summary>
        private int _entryVersion;
        
        public readonly ReactiveProperty<LeaderboardEntry?> LeaderboardEntry = new(null);
        
        private void Start()
        {
            // A ReactiveProperty emits its current value on subscribe, so an entry set before
            // `Start` is still applied.
            LeaderboardEntry.Subscribe(OnLeaderboardEntryChanged).AddTo(this);
            // The template stays hidden. Visible member rows are pooled copies of it.
            originalMemberEntryUI.gameObject.SetActive(false);
        }

        private void OnEnable()
        {
            // A re-enabled row starts as not visible and not loaded, so its avatar loads again the
            // next time it enters the viewport.
            _isVisible = false;
            _profileImageLoaded = false;
        }

        /// <summary>
        /// Only the hidden-to-visible change triggers `OnBecameVisible`. Leaving the viewport only
        /// resets the flag.
        /// </summary>
        private void Update()
        {
            if (!_isVisible && IsVisibleInViewport())
            {
                _isVisible = true;
                OnBecameVisible();
            }
            else if (_isVisible && !IsVisibleInViewport())
            {
                _isVisible = false;
            }
        }

        /// <summary>
        /// `Camera.main` is used unless the canvas has a world camera, which then takes priority.
        /// With neither, the point stays (0,0,z), which lies inside the range, so the row counts as
        /// visible.
        /// </summary>
        private bool IsVisibleInViewport()
        {
            if (!gameObject.activeInHierarchy) return false;
            
            var rectTransform = transform as RectTransform;
            if (rectTransform == null) return false;

            var canvas = GetComponentInParent<Canvas>();
            if (canvas == null) return false;

            var viewportPoint = Camera.main != null ? 
                Camera.main.WorldToViewportPoint(rectTransform.position) : 
                Vector3.zero;

            var canvasCamera = canvas.worldCamera;
            if (canvasCamera != null)
            {
                viewportPoint = canvasCamera.WorldToViewportPoint(rectTransform.position);
            }

            // Points up to 10% past the viewport edges count as visible. For example, x = -0.05
            // passes and x = 1.2 does not.
            const float margin = 0.1f;
            return viewportPoint.x >= -margin && viewportPoint.x <= 1 + margin &&
                   viewportPoint.y >= -margin && viewportPoint.y <= 1 + margin;
        }

        private void OnBecameVisible()
        {
            if (!_profileImageLoaded && _currentPlayer.HasValue)
            {
                LoadProfileImageAsync(_currentPlayer.Value).Forget();
            }
        }

        /// <summary>
        /// Cancels any pending avatar load and forgets the player so the row can be reused. A
        /// texture named "blackSquare" is only detached, while any other texture is destroyed.
        /// </summary>
        public void ResetEntry()
        {
            _cancellationSource.Cancel();
            _cancellationSource = new CancellationSource();
            _isVisible = false;
            _profileImageLoaded = false;
            _currentPlayer = null;

            if (userProfileImage.texture != null)
            {
                if (userProfileImage.texture.name != "blackSquare")
                {
                    Destroy(userProfileImage.texture);
                }
                userProfileImage.texture = null;
            }
            
            ClearMemberEntries();
        }
        
        /// <summary>
        /// Each surviving member row is reset before it goes back to the pool, then the list is
        /// emptied.
        /// </summary>
        private void ClearMemberEntries()
        {
            foreach (var memberUI in _memberEntryUIs)
            {
                if (memberUI != null)
                {
                    memberUI.ResetMemberEntry();
                    PoolManager.Release(memberUI);
                }
            }
            _memberEntryUIs.Clear();
        }

        private void OnLeaderboardEntryChanged(LeaderboardEntry? entry)
        {
            // The version is bumped even for null, so an update still in flight for the previous
            // entry stops after its await.
            _entryVersion++;
            if (!entry.HasValue)
            {
                rankText.text = "#N/A";
                userNameText.text = "N/A";
                userTimeText.text = "N/A";
                
                ClearMemberEntries();
                
                if (userProfileImage.texture != null)
                {
                    if (userProfileImage.texture.name != "blackSquare")
                    {
                        Destroy(userProfileImage.texture);
                    }
                    userProfileImage.texture = null;
                }
                return;
            }
            
            var leaderboardEntry = entry.Value;
            UpdateLeaderboardEntryAsync(leaderboardEntry).Forget();
        }
        
        private async UniTask UpdateLeaderboardEntryAsync(LeaderboardEntry leaderboardEntry)
        {
            // Player info is requested first so `Name` is filled. If the entry changed during that
            // wait, this update is dropped.
            var version = _entryVersion;
            await leaderboardEntry.Player.RequestInfoAsync();
            if (version != _entryVersion) return;
            
            // Cancelling here stops an avatar load for the previous player from setting its
            // texture on this row.
            _cancellationSource.Cancel();
            _cancellationSource = new CancellationSource();
            
            // `Time` is in milliseconds. For example, 3,723,000 ms becomes 01:02:03.
            var timeSpan = System.TimeSpan.FromMilliseconds(leaderboardEntry.Time);

            rankText.text = $"#{leaderboardEntry.Rank}";
            userNameText.text = leaderboardEntry.Player.Name;
            userTimeText.text = $"{timeSpan:hh\\:mm\\:ss}";

            // The local player's row gets " (You)" and yellow text. Every other row is reset to
            // white, which matters for a reused row.
            var isCurrentPlayer = leaderboardEntry.Player.Id == SteamClient.SteamId;
            if (isCurrentPlayer)
            {
                userNameText.text += " (You)";
            }

            rankText.color = isCurrentPlayer ? Color.yellow : Color.white;
            userNameText.color = isCurrentPlayer ? Color.yellow : Color.white;
            userTimeText.color = isCurrentPlayer ? Color.yellow : Color.white;

            UpdateMembers(leaderboardEntry);
            
            // The avatar loads now if the row is already visible. Otherwise `OnBecameVisible`
            // loads it later.
            _currentPlayer = leaderboardEntry.Player;
            _profileImageLoaded = false;
            
            if (_isVisible)
            {
                LoadProfileImageAsync(leaderboardEntry.Player).Forget();
            }
        }
        
        /// <summary>
        /// Tops the member rows up to four from the pool and never removes extra rows. Slots past
        /// `TeamMembers.Count` get no member and bot numbers counting from 1. For example, with 2
        /// members, slots 0 and 1 get bot number 0, and slots 2 and 3 get bot numbers 1 and 2.
        /// </summary>
        private void UpdateMembers(LeaderboardEntry leaderboardEntry)
        {
            if (_memberEntryUIs.Count < 4)
            {
                var countToAdd = 4 - _memberEntryUIs.Count;
                for (int i = 0; i < countToAdd; i++)
                {
                    var newMemberUI = PoolManager.Get(originalMemberEntryUI, originalMemberEntryUI.transform.parent);
                    newMemberUI.gameObject.SetActive(true);
                    _memberEntryUIs.Add(newMemberUI);
                }
            }
            
            var bot = 1;
            for (var i = 0; i < _memberEntryUIs.Count; i++)
            {
                var memberEntryUI = _memberEntryUIs[i];
                var hasPlayer = (i < leaderboardEntry.TeamMembers.Count);
                
                memberEntryUI.SetIndex(i, hasPlayer ? 0 : bot++);
                
                if (hasPlayer)
                    memberEntryUI.TeamMember.Value = leaderboardEntry.TeamMembers[i];
                else
                    memberEntryUI.TeamMember.Value = null;
            }
        }

        /// <summary>
        /// Any earlier load is cancelled and a fresh token is used. The loaded flag is set once the
        /// await returns, whatever the outcome.
        /// </summary>
        private async UniTask LoadProfileImageAsync(Friend friend)
        {
            if (_profileImageLoaded) return;
            
            _cancellationSource.Cancel();
            _cancellationSource = new CancellationSource();

            await SetProfileImageAsync(friend, _cancellationSource.Token);
            _profileImageLoaded = true;
        }
        
        private async UniTask SetProfileImageAsync(Friend friend, CancellationToken cancellationToken)
        {
            var imgData = await friend.GetMediumAvatarAsync();
            
            // A load cancelled while the avatar was downloading leaves the texture untouched.
            if (cancellationToken.IsCancellationRequested) return;
            
            if (!imgData.HasValue)
            {
                UnityEngine.Debug.LogWarning($"Failed to load avatar for user {friend.Name}");
                return;
            }

            var img = imgData.Value;
            var width = imgData.Value.Width;
            var height = imgData.Value.Height;
            
            var avatarTexture = GetAvatarTexture(width, height, img);
            
            // The texture from the previous load is destroyed before it is replaced.
            if (_profileTexture != null)
            {
                Destroy(_profileTexture);
            }
            
            _profileTexture = avatarTexture;
            userProfileImage.texture = avatarTexture;
        }

        /// <summary>
        /// Builds an RGBA32 texture from the raw avatar bytes, then reverses the row order. Row
        /// `index` is copied to row `height - 1 - index`, so with height 64, row 0 becomes row 63.
        /// Unity counts texture rows from the bottom up.
        /// </summary>
        public static Texture2D GetAvatarTexture(uint width, uint height, Steamworks.Data.Image avatarImage)
        {
            var avatarTexture = new Texture2D((int) width, (int) height, TextureFormat.RGBA32, false);
            avatarTexture.LoadRawTextureData(avatarImage.Data);
            avatarTexture.Apply();
        
            var pixels = avatarTexture.GetPixels();
            var buffer = new Color[pixels.Length];
            for (var index = 0; index < height; index++)
            {
                for (var i = 0; i < width; i++)
                {
                    buffer[(int) (((height - 1) - index) * width + i)] = pixels[(int) (index * width + i)];
                }
            }
        
            avatarTexture.SetPixels(buffer);
            avatarTexture.Apply();

            return avatarTexture;
        }

        private void OnDestroy()
        {
            // Destroys the last avatar texture this row created.
            if (_profileTexture != null)
            {
                Destroy(_profileTexture);
                _profileTexture = null;
            }
        }
    }
}
