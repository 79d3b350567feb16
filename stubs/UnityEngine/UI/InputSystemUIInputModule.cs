// Stand-in for the Input System's UI input module: present so the game can add it beside its EventSystem.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule
    {
    }
}
