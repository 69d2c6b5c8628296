/*
 * Marker VisualObject subclass that adds no behaviour of its own.
 */
using UnityEngine;

public class VisualVine : VisualObject
{
    
}
