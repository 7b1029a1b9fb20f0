/*
 * Drives a character Animator from a player's networked ViewData. Each frame the movement state
 * sets the swim, move and sprint bools. The two sub-states ease the vely and velx floats toward
 * targets, or zero them. In the IK pass the head bone is turned from the camera rotation. Hovering
 * the character shows its owner's nickname.
 */
using UnityEngine;

namespace Valrara.Multiplayer.Player.Movment
{
    public class ValraraCharAnimationController : MonoBehaviour
    {
        /// <summary>
        /// Character Animator
        /// </summary>
        public Animator m_animator { get; private set; }
        /// <summary>
        /// Awake
        /// </summary>
        private void Awake()
        {
            // Taken from the same GameObject; when it is missing, Update and OnAnimatorIK do
            // nothing.
            m_animator = GetComponent<Animator>();
        }
        /// <summary>
        /// My owner character
        /// </summary>
        public ValraraMovment.ViewData m_myViewData;
        /// <summary>
        /// Update logic
        /// </summary>
        private void Update()
        {
            // Nothing is driven before the game starts or before m_myViewData has been assigned.
            if (!ValraraMaestro.m_gameStarted) return;

            if (m_animator == null) return;
            if (m_myViewData == null) return;

            //State
            if (m_myViewData.m_movmentState == ValraraMovment.ViewData.MovmentState.SWIM)
            {
                m_animator.SetBool("swim", true);
            }
            else
            {
                m_animator.SetBool("swim", false);
            }
            if (m_myViewData.m_movmentState == ValraraMovment.ViewData.MovmentState.WALLK)
            {
                m_animator.SetBool("move", true);
            }
            else
            {
                m_animator.SetBool("move", false);
            }
            // Sprint also sets "move" to true, overriding the false set just above, so this must
            // come after the walk check.
            if (m_myViewData.m_movmentState == ValraraMovment.ViewData.MovmentState.SPRINT)
            {
                m_animator.SetBool("move", true);
                m_animator.SetBool("sprint", true);
            }
            else
            {
                m_animator.SetBool("sprint", false);
            }

            //Sub State 01
            float _speed = 15;
            if (m_myViewData.m_movmentSubState01 == ValraraMovment.ViewData.MovmentSubState.FORWARD)
            {
                // Eases from the animator's current value with t = Time.deltaTime × 15. At 60 fps
                // t = 0.25, so toward 1 it goes 0 → 0.25 → 0.4375.
                float _vely = m_animator.GetFloat("vely");

                if (m_myViewData.m_movmentState == ValraraMovment.ViewData.MovmentState.SWIM)
                {
                    // While swimming the target is only ±0.05 instead of ±1.
                    _vely = Mathf.Lerp(_vely, 0.05f, Time.deltaTime * _speed);
                }
                else
                {
                    _vely = Mathf.Lerp(_vely, 1f, Time.deltaTime * _speed);
                }

                m_animator.SetFloat("vely", _vely);
            }
            else if (m_myViewData.m_movmentSubState01 == ValraraMovment.ViewData.MovmentSubState.BACKWARD)
            {
                float _vely = m_animator.GetFloat("vely");

                if (m_myViewData.m_movmentState == ValraraMovment.ViewData.MovmentState.SWIM)
                {
                    _vely = Mathf.Lerp(_vely, -0.05f, Time.deltaTime * _speed);
                }
                else
                {
                    _vely = Mathf.Lerp(_vely, -1f, Time.deltaTime * _speed);
                }

                m_animator.SetFloat("vely", _vely);
            }
            else
            {
                // With no forward or backward input the value is set straight to zero, with no
                // easing.
                m_animator.SetFloat("vely", 0f);
            }

            //Sub State 02
            if (m_myViewData.m_movmentSubState02 == ValraraMovment.ViewData.MovmentSubState.LEFTSIDE)
            {
                // Sideways input eases velx the same way, with its own targets for swimming and
                // for walking.
                float _velx = m_animator.GetFloat("velx");

                if (m_myViewData.m_movmentState == ValraraMovment.ViewData.MovmentState.SWIM)
                {
                    _velx = Mathf.Lerp(_velx, 0.05f, Time.deltaTime * _speed);
                }
                else
                {
                    _velx = Mathf.Lerp(_velx, -1f, Time.deltaTime * _speed);
                }

                m_animator.SetFloat("velx", _velx);
            }
            else if (m_myViewData.m_movmentSubState02 == ValraraMovment.ViewData.MovmentSubState.RIGHTSIDE)
            {
                float _velx = m_animator.GetFloat("velx");

                if (m_myViewData.m_movmentState == ValraraMovment.ViewData.MovmentState.SWIM)
                {
                    _velx = Mathf.Lerp(_velx, -0.05f, Time.deltaTime * _speed);
                }
                else
                {
                    _velx = Mathf.Lerp(_velx, 1f, Time.deltaTime * _speed);
                }

                m_animator.SetFloat("velx", _velx);
            }
            else
            {
                // With no sideways input velx snaps to zero.
                m_animator.SetFloat("velx", 0f);
            }
        }

        /// <summary>
        /// On animator IK Render
        /// </summary>
        void OnAnimatorIK()
        {
            if (!ValraraMaestro.m_gameStarted) return;

            if (m_animator == null) return;
            if (m_myViewData == null) return;

            Vector3 _eulers = m_myViewData.m_cameraRotation.eulerAngles;

            // The camera's x and z euler angles are swapped before they are applied as the head's
            // local rotation.
            m_animator.SetBoneLocalRotation(HumanBodyBones.Head, Quaternion.Euler(new Vector3(_eulers.z, _eulers.y, _eulers.x)));
        }

        /// <summary>
        /// Clamp Handling
        /// </summary>
        /// <param name="q"></param>
        /// <returns></returns>
        Quaternion ClampRotationAroundXAxis(Quaternion q)
        {
            q.x /= q.w;
            q.y /= q.w;
            q.z /= q.w;
            q.w = 1.0f;

            float angleX = 2.0f * Mathf.Rad2Deg * Mathf.Atan(q.x);

            q.x = Mathf.Tan(0.5f * Mathf.Deg2Rad * angleX);

            return q;
        }

        /// <summary>
        /// OnGUI render
        /// </summary>
        private void OnGUI()
        { }

        /// <summary>
        /// Calls when mouse over
        /// </summary>
        private void OnMouseOver()
        {
            // The nickname is shown only when ValraraMaestro knows the player behind this view.
            var _player = m_myViewData == null ? null : ValraraMaestro.GetPlayer(m_myViewData.m_networkPlayer);
            if (_player == null) return;
            CanvasHelper.singleton.SetDisplayText(_player.m_nickName, true);
        }
    }
}
