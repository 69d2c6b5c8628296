/*
 * Provides a page-based dialog. An EventDialog receives the window through EventStart and then
 * drives it from Init, building each Page with PageBuilder and passing it to ShowPage. The window
 * keeps one current page and runs that page's OnClose whenever it is replaced or closed. It also
 * activates or hides its own GameObject.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract class EventDialog : ScriptableObject
{
    protected internal DialogWindow DialogWindow;
    public abstract void Init();
}

public partial class DialogWindow : MonoBehaviour
{
    /// <summary>
    /// Gives the dialog this window, then calls Init; the dialog is responsible for showing its own pages.
    /// </summary>
    public void EventStart(EventDialog dialog)
    {
        // Assigned before Init because Init implementations call ShowPage through this field.
        dialog.DialogWindow = this;
        dialog.Init();
    }

    private Page _currentPage;

    /// <summary>
    /// Replaces the shown page (its OnClose runs first), opens the window and runs the new page's OnShow.
    /// </summary>
    public void ShowPage(Page page)
    {
        _currentPage?.OnClose?.Invoke();
        _currentPage = page;
        // The window is activated before OnShow runs, so that callback runs with the window
        // already active.
        gameObject.SetActive(true);
        page.OnShow?.Invoke();
    }

    public void Close()
    {
        _currentPage?.OnClose?.Invoke();
        _currentPage = null;
        gameObject.SetActive(false);
    }
}

public class Page
{
    public List<Option> Options = new List<Option>();

    public string Title;
    public string Content;
    public Action OnShow;
    public Action OnClose;
}

public class PageBuilder
{
    /// <summary>
    /// Build returns this same instance, so calls made on the builder after Build still change the
    /// built page.
    /// </summary>
    private readonly Page _page = new Page();

    public PageBuilder SetTitle(string title)
    {
        _page.Title = title;
        return this;
    }

    public PageBuilder SetContent(string content)
    {
        _page.Content = content;
        return this;
    }

    public PageBuilder AddOption(string text, Action action)
    {
        _page.Options.Add(new Option(text, action));
        return this;
    }

    public PageBuilder OnShow(Action action)
    {
        // Assignment replaces any earlier callback instead of adding to it.
        _page.OnShow = action;
        return this;
    }

    public PageBuilder OnClose(Action action)
    {
        _page.OnClose = action;
        return this;
    }

    public Page Build()
    {
        return _page;
    }
}

public class Option
{
    public string Text;
    public Action Action;

    public Option(string text, Action action)
    {
        Text = text;
        Action = action;
    }
}
