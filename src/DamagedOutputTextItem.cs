/*
 * Breakable item that adds nothing to DamagedItemEvent.
 */
using CyvaVan.GameLog;

public class DamagedOutputTextItem : DamagedItemEvent
{
}
