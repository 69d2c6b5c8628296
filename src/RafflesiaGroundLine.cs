/*
 * Draws a trail that follows a target as a SpriteShape spline, and erases it by driving the
 * shader's _Fade, _StartPos and _EndPos through a property block. ActiveGroundLine switches
 * between a tracing loop and a dissolve loop. Both loops share one CancellationTokenSource, so
 * starting one cancels the other. Pool hooks disable the controller and renderer, and the first
 * spline rebuild turns them back on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.U2D;

public class RafflesiaGroundLine : MonoBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
	private int fadeId = Shader.PropertyToID("_Fade");
	private int startPosId = Shader.PropertyToID("_StartPos");
	private int endPosId = Shader.PropertyToID("_EndPos");
	[SerializeField] private float _updateDistance = 0.5f;
	[SerializeField] private float _dissolveSpeed = 1f;
	[SerializeField] private float _waitTime = 0.5f;
	[SerializeField] private AnimationCurve _dissolveCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

	private SpriteShapeController _spriteShapeController;
	private SpriteShapeRenderer _spriteShapeRenderer;
	private Spline _spriteShapeSpline;

	private List<Vector2> _linePositions = new List<Vector2>();

	public SpriteShapeController SpriteShapeController
	{
		get
		{
			if (_spriteShapeController == null)
				_spriteShapeController = GetComponent<SpriteShapeController>();
			return _spriteShapeController;
		}
	}

	public SpriteShapeRenderer SpriteShapeRenderer
	{
		get
		{
			if (_spriteShapeRenderer == null)
				_spriteShapeRenderer = GetComponent<SpriteShapeRenderer>();
			return _spriteShapeRenderer;
		}
	}

	private MaterialPropertyBlock _propBlock;
	public Spline SpriteShapeSpline
	{
		get
		{
			if (_spriteShapeSpline == null)
				_spriteShapeSpline = SpriteShapeController.spline;
			return _spriteShapeSpline;
		}
	}

	[SerializeField] private Transform _targetTransform;
	[SerializeField] private Transform _targetTransform2;

	/// <summary>
	/// During a dissolve, fade runs from this value up to 1. The value 1 is also written on
	/// disable, for lines of fewer than two points, and when the dissolve ends.
	/// </summary>
	private const float MinFade = -0.2f;

	private void Awake()
	{
		_propBlock = new MaterialPropertyBlock();
	}

	private void UpdateFade(float fadeValue)
	{
		// Reading the existing block first keeps the other properties already set on the renderer.
		SpriteShapeRenderer.GetPropertyBlock(_propBlock);
		_propBlock.SetFloat(fadeId, fadeValue);
		SpriteShapeRenderer.SetPropertyBlock(_propBlock);
	}

	private void SetPositions(Vector2 startPos, Vector2 endPos)
	{
		SpriteShapeRenderer.GetPropertyBlock(_propBlock);
		// Endpoints are converted into this object's local space, and the cast drops z.
		_propBlock.SetVector(startPosId, (Vector2)transform.InverseTransformPoint(startPos));
		_propBlock.SetVector(endPosId, (Vector2)transform.InverseTransformPoint(endPos));
		SpriteShapeRenderer.SetPropertyBlock(_propBlock);
	}

	private bool _isActive = false;

	private CancellationTokenSource _cancellationTokenSource;

	private bool _dissolving = false;

	private void OnDisable()
	{
		// Cancelling stops whichever loop owns the current source.
		_cancellationTokenSource?.Cancel();
		UpdateFade(1);
	}

	public async UniTask UpdateGroundLineAsync()
	{
		// 만약 Dissolve가 진행중이면 취소
		if (_dissolving)
		{
			// Only the flag is cleared here. The running dissolve is stopped by cancelling its
			// token source a few lines below.
			_dissolving = false;
		}
		UpdateFade(MinFade);

		_cancellationTokenSource?.Cancel();
		_cancellationTokenSource = new CancellationTokenSource();

		List<Vector2> positions = new List<Vector2>
		{
			_targetTransform.position
		};

		// The loop runs until a later call cancels the source. The awaited Yield watches the same
		// token.
		while (!_cancellationTokenSource.IsCancellationRequested)
		{
			// With _updateDistance 0.5, a move of 0.3 adds no point. The spline is still rebuilt
			// so that the second target's endpoint keeps tracking.
			if (Vector2.Distance(positions[^1], _targetTransform.position) >= _updateDistance)
			{
				positions.Add(_targetTransform.position);
			}
			SetLinePositions(positions);
			await UniTask.Yield(_cancellationTokenSource.Token);
		}
	}

	public async UniTask DissolveGroundLineAsync()
	{
		// SpriteShapeSpline이 null이거나 null인 경우 예외 처리
		if (SpriteShapeSpline == null)
			return;
		_dissolving = true;
		_cancellationTokenSource?.Cancel();
		_cancellationTokenSource = new CancellationTokenSource();

		// The length is read from the last traced line, which includes the second target's point.
		if (_linePositions.Count < 2)
		{
			UpdateFade(1);
			_dissolving = false;
			return;
		}
		UpdateFade(MinFade);

		Vector2 startPos = _linePositions[0];
		Vector2 endPos = _linePositions[^1];
		SetPositions(startPos, endPos);

		// The duration uses the straight distance between the endpoints, not the path length. From
		// (0,0) to (3,4) at speed 1, the fade takes 5 seconds after the wait.
		float distance = Vector2.Distance(startPos, endPos);
		float duration = distance / _dissolveSpeed;

		// If the source is cancelled during this wait or a later Yield, the method ends before the
		// final fade and the flag reset.
		await UniTask.Delay(TimeSpan.FromSeconds(_waitTime), DelayType.DeltaTime, PlayerLoopTiming.Update, _cancellationTokenSource.Token);

		float startTime = Time.time;
		while (!_cancellationTokenSource.IsCancellationRequested)
		{
			float t = Mathf.Clamp01((Time.time - startTime) / duration);
			// The curve reshapes normalized time before it is mapped onto the MinFade to 1 range.
			UpdateFade(Mathf.Lerp(MinFade, 1, _dissolveCurve.Evaluate(t)));
			if (t >= 1f)
				break;
			await UniTask.Yield(_cancellationTokenSource.Token);
		}
		UpdateFade(1);
		_dissolving = false;
	}

	public bool IsDissolving => _dissolving;

	public void ActiveGroundLine(bool isActive)
	{
		// A repeated call with the same state is ignored, so a running loop is not restarted.
		if (_isActive == isActive)
			return;

		_isActive = isActive;
		if (isActive)
			UpdateGroundLineAsync().Forget();
		else
			DissolveGroundLineAsync().Forget();
	}

	private void SetLinePositions(List<Vector2> positions)
	{
		// SpriteShapeSpline이 null이거나 null인 경우 예외 처리
		if (SpriteShapeSpline == null)
			return;
		SpriteShapeSpline.Clear();

		// The list is copied, so the caller's list is not changed. The second target's current
		// position is appended unless both fields hold the same transform.
		_linePositions = _targetTransform != _targetTransform2 ? new List<Vector2>(positions) { _targetTransform2.position } : new List<Vector2>(positions);

		for (int i = 0; i < _linePositions.Count; i++)
		{
			SpriteShapeSpline.InsertPointAt(i, transform.InverseTransformPoint(_linePositions[i]));
		}

		// Only interior points get Continuous tangents, of length 0.1, aimed at their neighbours.
		// Endpoints, and every point of a two-point line, stay Linear with zero tangents. With
		// three points, only index 1 is smoothed.
		for (int i = 0; i < _linePositions.Count; i++)
		{
			if (_linePositions.Count >= 3 && i > 0 && i < _linePositions.Count - 1)
			{
				SpriteShapeSpline.SetTangentMode(i, ShapeTangentMode.Continuous);
				Vector2 prev = _linePositions[i - 1] - _linePositions[i];
				Vector2 next = _linePositions[i + 1] - _linePositions[i];
				SpriteShapeSpline.SetLeftTangent(i, prev.normalized * 0.1f);
				SpriteShapeSpline.SetRightTangent(i, next.normalized * 0.1f);
			}
			else
			{
				SpriteShapeSpline.SetTangentMode(i, ShapeTangentMode.Linear);
				SpriteShapeSpline.SetLeftTangent(i, Vector2.zero);
				SpriteShapeSpline.SetRightTangent(i, Vector2.zero);
			}
		}

		SpriteShapeController.RefreshSpriteShape();
		// The first rebuild after spawning turns the components back on.
		if (!SpriteShapeController.enabled)
			SpriteShapeController.enabled = true;
		if (!SpriteShapeRenderer.enabled)
			SpriteShapeRenderer.enabled = true;
	}

	public void OnSpawned()
	{
		SpriteShapeController.enabled = false;
		SpriteShapeRenderer.enabled = false;
	}

	public void OnDespawned()
	{
		// Resetting the flag lets ActiveGroundLine(true) start tracing again after the object is
		// reused.
		_isActive = false;
		SpriteShapeController.enabled = false;
		SpriteShapeRenderer.enabled = false;
	}
}
