/*
 * A pooled, networked orb that gives a fixed amount of exp, either on trigger contact with an
 * IExpTaker or after homing in on a player within followDistance. Only the server grants exp and
 * releases the orb. The orb fades in on spawn, and on clients it fades out after 5 s, after which
 * the server releases it.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;
using ZLinq;

public class ExpOrb : NetworkBehaviour, IPoolable, IPoolSpawn, IPoolDespawn {
	[SerializeField] private int exp = 1;
	[SerializeField] private float followSpeed = 5f;
	[SerializeField] private float followDistance = 2f;

	private SpriteRenderer _renderer;
	private float          _speed;

	private float _timer;

	private void Awake() {
		_renderer = GetComponent<SpriteRenderer>();
	}

	private void Update() {
		_timer += Time.deltaTime;
		// Homing starts only 0.5 s after spawn; OnSpawned resets the timer.
		if (_timer < 0.5f) return;

		// Takes the first player in list order that is within followDistance, not the nearest one.
		var player = PlayerManager.Players
		                          .Where(player => player != null)
		                          .Where(player => !(Vector2.Distance(transform.position, player.transform.position) > followDistance)).FirstOrDefault();

		if (player != null) {
			_speed = followSpeed;

			// If this frame's step would reach or pass the player, exp is granted instead of
			// moving.
			if (_speed * Time.deltaTime > Vector2.Distance(transform.position, player.transform.position)) {
				this.GiveExp(player.Player);
				return;
			}

			transform.position = Vector2.MoveTowards(transform.position, player.transform.position, _speed * Time.deltaTime);
		}
	}

	void OnTriggerEnter2D(Collider2D other) {
		IExpTaker player = other.GetComponent<IExpTaker>();
		if (player == null) return;

		this.GiveExp(player);
	}

	private void GiveExp(IExpTaker player) {
		// On clients, both contact and homing only move the orb or do nothing.
		if (!NetworkServer.active) return;


		player.TakeExp(exp);
		NetworkPoolManager.Release(this.gameObject);
	}

	public void OnSpawned() {
		_renderer.DOFade(1, 0.1f).From(0).WithCancellation(destroyCancellationToken);
		_timer = 0;
		_speed = 0f;
	}

	public void OnDespawned() {
		DOTween.Kill(_renderer);
	}

	public override void OnStartClient() {
		TimeOver();
	}

	private void TimeOver() {
		// After a 5 s delay the orb fades out over 1 s, then the server releases it.
		_renderer.DOFade(0, 1).SetDelay(5f).OnComplete(() => {
			               if (NetworkServer.active) NetworkPoolManager.Release(this.gameObject);
		               })
		         .WithCancellation(destroyCancellationToken);
	}
}
