/*
 * Modal text with confirm and cancel callbacks, both null in a default ModalData.
 */
using System;

public struct ModalData
{
    public string Text;
    public Action OnConfirm;
    public Action OnCancel;
}
