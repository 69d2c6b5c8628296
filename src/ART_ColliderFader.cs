/*
 * Fades this sprite's alpha to half while another collider stays in its trigger or while an item
 * on screen lies within its collision range of the collider. A loop runs every 200 ms, but only
 * while this object is inside the camera view. It gathers the on-screen items into a static list
 * that all instances share, then tests the collider's closest point against each item's range.
 * Update reads the two flags each frame and starts a 0.2 second alpha tween only when the faded
 * state changes. LateUpdate empties the shared list, so the first instance to check in a frame
 * refills it and the others reuse it.
 */
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class ART_ColliderFader : MonoBehaviour
{
    SpriteRenderer sprdr;
    Collider2D col2d;
    bool isItemColliding;
    bool isTriggerColliding;
    MotionHandle fadeMotion;
    bool isFaded = false;
    /// <summary>
    /// Shared by every instance: it is filled at most once per frame by whichever instance runs
    /// UpdateItemsInScreen first, and emptied again in LateUpdate.
    /// </summary>
    private static readonly List<Item> ItemsInScreen = new List<Item>();

    void Start()
    {
        sprdr = GetComponent<SpriteRenderer>();
        col2d = GetComponent<Collider2D>();
        CheckItemAsync(destroyCancellationToken).Forget();
    }

    void EnableFading()
    {
        // Update calls this every frame, so the flag limits it to the transition; cancelling the
        // running tween keeps two motions from writing alpha at once.
        if (isFaded) return;
        if (fadeMotion.IsActive())
        {
            fadeMotion.Cancel();
        }
        // Tweens alpha from 1 to 0.5 over 0.2 seconds.
        fadeMotion = LMotion.Create(1f, 0.5f, 0.2f).BindToColorA(sprdr);
        isFaded = true;
    }

    void DisableFading()
    {
        if (!isFaded) return;
        if (fadeMotion.IsActive())
        {
            fadeMotion.Cancel();
        }
        fadeMotion = LMotion.Create(0.5f, 1f, 0.2f).BindToColorA(sprdr);
        isFaded = false;
    }

    private void OnTriggerStay2D(Collider2D other)
    {
        isTriggerColliding = true;
    }

    private void OnTriggerExit2D(Collider2D collision)
    {
        isTriggerColliding = false;
    }

    void Update()
    {
        var items = ItemManager.Items;
        if (isItemColliding || isTriggerColliding)
        {
            EnableFading();
        }
        else
        {
            DisableFading();
        }
    }

    private void LateUpdate()
    {
        ItemsInScreen.Clear();
    }

    bool CheckItemColliding(List<Item> items)
    {
        bool CheckIsItemColliding(Item item)
        {
            Vector2 closestPoint = col2d.ClosestPoint(item.transform.position);
            var range = item.Data.Interaction.CollisionRange;
            // An item counts as colliding when SqrDistanceCheck of the closest point against the
            // item's position and range reports Compare.Lower; the first such item ends the
            // search.
            return closestPoint.SqrDistanceCheck(item.transform.position, range)
               == Compare.Lower;
        }
        foreach(var item in items)
        {
            if(CheckIsItemColliding(item))
            {
                return true;
            }
        }
        return false;
    }

    async UniTask CheckItemAsync(CancellationToken cancellationToken)
    {
        while(!cancellationToken.IsCancellationRequested)
        {
            // Waits 200 ms of scaled time on the Update timing; destroying the object cancels the
            // token and ends the loop.
            await UniTask.Delay(
                200, false, PlayerLoopTiming.Update, cancellationToken);
            // While off screen, isItemColliding keeps whatever value it last had.
            if (IsInViewport(transform.position))
            {
                UpdateItemsInScreen();
                isItemColliding = CheckItemColliding(ItemsInScreen);
            }
        }
    }

    bool IsInViewport(Vector3 position)
    {
        Vector3 viewportPoint = Define.MainCam.WorldToViewportPoint(position);
        
        return viewportPoint.x >= 0f && viewportPoint.x <= 1f &&
               viewportPoint.y >= 0f && viewportPoint.y <= 1f;
    }

    void UpdateItemsInScreen()
    {
        // A non-empty list means another instance already filled it this frame.
        if(ItemsInScreen.Count > 0) return;
        var items = ItemManager.Items;
        var cam = Define.MainCam;
        foreach (var item in items)
        {
            Vector3 viewportPoint = cam.WorldToViewportPoint(item.transform.position);
            if (viewportPoint.x < 0f || viewportPoint.x > 1f ||
                viewportPoint.y < 0f || viewportPoint.y > 1f)
                continue;
            ItemsInScreen.Add(item);
        }
    }

    private void OnDestroy()
    {
        if (fadeMotion.IsActive())
        {
            fadeMotion.Cancel();
        }
    }
}
