using UnityEngine;

// 하이라키에서 해당 오브젝트를 찾기 쉽도록 하는 스크립트입니다.
public class FindMe : MonoBehaviour
{
}
