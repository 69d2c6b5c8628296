/*
 * A shared UI offering a go text and asynchronous showing through UniTask.
 */
using Cysharp.Threading.Tasks;

public interface ISharedUI
{
    string GoText { get; }

    UniTask ShowUIAsync();
}
