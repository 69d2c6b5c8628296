/*
 * One method through which an implementer receives an integer amount of experience.
 */
using UnityEngine;

public interface IExpTaker
{
    void TakeExp(int exp);
}
