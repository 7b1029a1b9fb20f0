using UnityEngine;

namespace Valrara.Helper
{
    public static class Helper
    {
        /// <summary>What the main camera looks at, within the distance and on the mask's layers.</summary>
        public static RaycastHit HitAtCursor(float distance, LayerMask mask)
        {
            RaycastHit hit;
            Transform eye = Camera.main.transform;
            Physics.Raycast(eye.position, eye.forward, out hit, distance, mask);
            return hit;
        }

        public static void SetCursorVisibleAndLockState(bool visible, CursorLockMode lockState)
        {
            Cursor.visible = visible;
            Cursor.lockState = lockState;
        }
    }
}
