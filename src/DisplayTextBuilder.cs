/*
 * A value-type fluent builder that gathers a DisplayTextData, a TextType, an optional parent and
 * an animation function. Because it is a struct, each setter returns a modified copy, so callers
 * must chain the calls or keep the returned value. Build shows the text locally: after a random
 * delay it takes a pooled DisplayText, initializes it, awaits the animation and then releases it.
 * The preset methods send only the TextType and data over the network. The receiving client then
 * rebuilds from the preset registered for that TextType, so the parent and animation set here are
 * not transmitted.
 */
using Cysharp.Threading.Tasks;
using System;
using UnityEngine;
using Cysharp.Text;

public struct DisplayTextBuilder
{
    private DisplayTextData _textData;
    private Transform _parent;
    private TextType _textType;
    private Func<DisplayText, UniTask> _animateTask;

    public DisplayTextBuilder(TextType textType)
    {
        _textType = textType;
        _textData = new ();
        _parent = null;
        
        _animateTask = null;
    }

    public DisplayTextBuilder SetPosition(Vector3 position)
    {
        _textData.position = position;
        // This clears the local flag so Initialize places the text in world space; whichever of
        // SetPosition and SetLocalPosition runs last decides.
        _textData.isLocalPosition = false;

        return this;
    }
    
    public DisplayTextBuilder SetLocalPosition(Vector3 position)
    {
        _textData.position = position;
        _textData.isLocalPosition = true;

        return this;
    }

    public DisplayTextBuilder SetText(string text)
    {
        _textData.text = text;
        
        return this;
    }

    public DisplayTextBuilder AppendText(string text)
    {
        // If the text is still null, the result is just the appended string.
        _textData.text += text;
        
        return this;
    }

    /// <summary>
    /// This prepends the text; for example, "10" followed by PretendText("+") becomes "+10".
    /// </summary>
    public DisplayTextBuilder PretendText(string text)
    {
        _textData.text = text + _textData.text;
        
        return this;    
    }

    public DisplayTextBuilder SetParent(Transform parent)
    {
        // Leaving the parent null makes Initialize attach the text to the shared display canvas.
        _parent = parent;

        return this;
    }
    
    public DisplayTextBuilder SetColor(Color color)
    {
        _textData.color = color;
        
        return this;    
    }
    
    public DisplayTextBuilder SetFontSize(int fontSize)
    {
        _textData.fontSize = fontSize;
        
        return this;    
    }

    /// <summary>
    /// DisplayText.Initialize adds this value to the font size rather than displaying it.
    /// </summary>
    public DisplayTextBuilder SetTextValue(float textValue)
    {
        _textData.textValue = textValue;
        
        return this;    
    }

    public DisplayTextBuilder SetTextType(TextType textType)
    {
        _textType = textType;
        
        return this;    
    }
    
    /// <summary>
    /// This replaces the whole data, so earlier position, text, color and effect settings are lost,
    /// while the parent, type and animation stay.
    /// </summary>
    public DisplayTextBuilder SetTextData(DisplayTextData textData)
    {
        _textData = textData;
        
        return this;    
    }
    
    /// <summary>
    /// The path runs from DisplayTextUtility.CmdPresetBuild to the canvas command and then to a
    /// ClientRpc, so every client builds the text.
    /// </summary>
    public void RpcPresetBuild()
    {
        // TextType.None is rejected because receivers look up the preset by this type.
        if (_textType == TextType.None)
        {
            throw new Exception("TextType is not set. Check if you set the TextType in the DisplayTextPreset.");
        }
        DisplayTextUtility.CmdPresetBuild(_textType, _textData);
    }
    
    /// <summary>
    /// Sends the build to the single client on the given connection.
    /// </summary>
    public void TargetPresetBuild(Mirror.NetworkConnectionToClient target)
    {
        if (_textType == TextType.None)
        {
            throw new Exception("TextType is not set. Check if you set the TextType in the DisplayTextPreset.");
        }
        DisplayTextUtility.TargetPresetBuild(target, _textType, _textData);
    }

    /// <summary>
    /// This overload broadcasts the build, and each client keeps it only if its local player id
    /// equals playerId.
    /// </summary>
    public void TargetPresetBuild(int playerId)
    {
        if (_textType == TextType.None)
        {
            throw new Exception("TextType is not set. Check if you set the TextType in the DisplayTextPreset.");
        }
        DisplayTextUtility.TargetPresetBuild(playerId, _textType, _textData);
    }
    

    public void Build()
    {
        // Build returns at once, and errors thrown inside Animate, such as a missing animation
        // function, do not reach the caller.
        Animate().Forget();
    }

    private async UniTaskVoid Animate()
    {
        // The integer Range excludes its maximum, so the delay is 0 to 4 frames, which staggers
        // texts requested in the same frame.
        await UniTask.DelayFrame(UnityEngine.Random.Range(0,5));
        DisplayText displayText = PoolManager.Get<DisplayText>(DisplayTextUtility.DisplayTextPrefab, Vector3.zero);
        displayText.Initialize(_textData, _parent);

        // With no animation function set, the method throws here, after the text has been taken
        // from the pool and initialized.
        if (_animateTask == null)
        {
            throw new Exception("AnimateTask is not set. Check if you set the AnimateTask in the DisplayTextPreset.");
        }
        await _animateTask(displayText);
        
        // Release skips objects that are already pooled, so this is harmless if the animation
        // itself released the text.
        displayText.Release();
    }

    public DisplayTextBuilder SetTextEffectLocation(string textEffectLocation)
    {
        _textData.effectLocation = textEffectLocation;
        
        return this;
    }
    
    public DisplayTextBuilder SetTopLeftColor(Color color)
    {
        _textData.topLeftColor = color;
        
        return this;
    }
    
    public DisplayTextBuilder SetTopRightColor(Color color)
    {
        _textData.topRightColor = color;
        
        return this;
    }
    
    public DisplayTextBuilder SetBottomLeftColor(Color color)
    {
        _textData.bottomLeftColor = color;
        
        return this;
    }
    
    public DisplayTextBuilder SetBottomRightColor(Color color)
    {
        _textData.bottomRightColor = color;
        
        return this;
    }

    /// <summary>
    /// Sets both top corners; passing Color.clear still turns them white in Initialize.
    /// </summary>
    public DisplayTextBuilder SetTop(Color color)
    {
        _textData.topLeftColor = color;
        _textData.topRightColor = color;
        
        return this;
    }
    
    public DisplayTextBuilder SetBottom(Color color)
    {
        _textData.bottomLeftColor = color;
        _textData.bottomRightColor = color;
        
        return this;
    }
    
    /// <summary>
    /// This must be set before Build, because Animate throws without it.
    /// </summary>
    public DisplayTextBuilder SetAnimateTask(Func<DisplayText,UniTask> func)
    {
        _animateTask = func;
        
        return this;    
    }
}
