/*
 * Keeps a Light2D's radius matched to the object's scale and its intensity tied to two shared fade
 * levels. At runtime the light is enabled only while its position lies inside the main camera's
 * view plus a small margin. In edit mode only the radii are updated. Static methods fade the
 * global level or the non-entity level over 0.3 seconds of unscaled time, and each Single scene
 * load fades the global level up from 0.
 */
using LitMotion;
using LitMotion.Extensions;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

[ExecuteAlways]
[RequireComponent(typeof(Light2D))]
public class MaskLight : MonoBehaviour
{
	private static float _globalIntensity = 1;
	private static float _noneEntityIntensity = 1;
	private static readonly CancellationSource CancellationSource = new CancellationSource();

	[SerializeField] private bool isEntity;
	[SerializeField] float innerRadius = 0.5f;

	Light2D _light2D;
	Camera _mainCamera;

	public static void SetGlobalEnabledExceptEntity(bool enabled)
	{
		CancellationSource.Cancel();
		// The fade starts from the current level and goes to 1 or 0 over 0.3 seconds. Because it
		// ignores time scale, it still runs while the game is paused.
		LMotion.Create(_noneEntityIntensity, enabled ? 1 : 0, 0.3f)
			.WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
			.Bind(value => _noneEntityIntensity = value);
	}
	public static void SetGlobalEnabled(bool enabled)
	{
		CancellationSource.Cancel();
		LMotion.Create(_globalIntensity, enabled ? 1 : 0, 0.3f)
			.WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
			.Bind(value => _globalIntensity = value);
	}
	[RuntimeInitializeOnLoadMethod]
	static void Init()
	{
		// 씬을 새로 로드할 때마다 전체 강도를 0에서 다시 켠다.
		SceneManager.sceneLoaded += (_, mode) =>
		{
			if (mode != LoadSceneMode.Single) return;
			_globalIntensity = 0;
			SetGlobalEnabled(true);
		};
	}

	static bool IsEditorMode => !Application.isPlaying;
	void Awake()
	{
		_light2D = GetComponent<Light2D>();
		if (IsEditorMode) return;

		// In edit mode the camera is never fetched, so Update uses only the radius path.
		_mainCamera = Define.MainCam;
	}

	void Update()
	{
		if (!_light2D)
		{
			_light2D = GetComponent<Light2D>();
			if (!_light2D) return;
		}
		if (IsEditorMode)
		{
			UpdateLightProperties();
			return;
		}

		// The camera is looked up again each frame until found, and the light stays disabled
		// meanwhile.
		if (!_mainCamera)
		{
			_mainCamera = Define.MainCam;
			if (!_mainCamera)
			{
				_light2D.enabled = false;
				return;
			}
		}

		var viewportPos = _mainCamera.WorldToViewportPoint(transform.position);
		// The viewport bounds are widened by 0.1 on each side, so x = 1.05 still lights. A z of 0
		// or more means the point is not behind the camera.
		_light2D.enabled = viewportPos is
		{
			x: >= -0.1f and <= 1.1f,
			y: >= -0.1f and <= 1.1f,
			z: >= 0
		};
		// Entity lights follow only the global level. Others multiply both levels, for example 0.5
		// × 0.8 = 0.4.
		_light2D.intensity = isEntity ? _globalIntensity : _noneEntityIntensity * _globalIntensity;
		UpdateLightProperties();
	}

	void UpdateLightProperties()
	{
		var trans = transform;
		// The outer radius is half the absolute x scale, and the inner radius is innerRadius times
		// that. With an x scale of 4 and innerRadius 0.5, the outer radius is 2 and the inner is
		// 1.
		_light2D.pointLightOuterRadius = Mathf.Abs(trans.lossyScale.x * 0.5f);
		_light2D.pointLightInnerRadius = Mathf.Abs(trans.lossyScale.x) / 2 * innerRadius;
	}
}
