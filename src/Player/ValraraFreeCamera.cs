/*
 * Toggles with F10 between the player's view and a free-flying copy of the main camera, but only
 * while a networked game is running and the local player exists. Switching on clones the current
 * main camera the first time and reuses the clone afterward. It also disables the UI canvas and
 * the player's movement and look components and makes the copy current. Switching off restores the
 * stored camera and those components, and while the mode is on, mouse and movement axes steer the
 * copy.
 */
using UnityEngine;
using Valrara.Helper;

namespace Valrara.Multiplayer.Player
{
    public class ValraraFreeCamera : MonoBehaviour
    {
        /// <summary>
        /// Camera that was main when the free camera was turned on; it is reactivated when the mode
        /// is turned off.
        /// </summary>
        public static Camera m_oldCamera { get; private set; }
        public static Camera m_newFreeCamera { get; private set; }

        /// <summary>
        /// Accumulated yaw and pitch in degrees; the rotation is rebuilt from them each frame
        /// rather than added to.
        /// </summary>
        float rotationX;
        float rotationY;

        public static bool m_doFreeCamera { get; private set; }

        void Update()
        {
            if (!ValraraMaestro.m_gameStarted)
                return;

            if (!Network.isClient && !Network.isServer)
                return;

            if (ValraraMaestro.m_myPlayer == null)
                return;

            if (Input.GetKeyDown(KeyCode.F10))
            {
                m_doFreeCamera = !m_doFreeCamera;
                if (m_doFreeCamera)
                {
                    // The clone is made only on the first switch and kept inactive between uses.
                    // Because it copies the main camera object it keeps that object's tag, which
                    // the Camera.main comparison below relies on.
                    if (m_newFreeCamera == null)
                    {
                        m_newFreeCamera = Instantiate(Camera.main.gameObject, Camera.main.transform.position, Camera.main.transform.rotation).GetComponent<Camera>();
                    }

                    SetActiveController(false);

                    // Stored after the controllers are off but before the swap, while Camera.main
                    // is still the player's camera.
                    m_oldCamera = Camera.main;

                    m_newFreeCamera.gameObject.SetActive(true);
                    m_newFreeCamera.gameObject.transform.position = Camera.main.transform.position;
                    Camera.SetupCurrent(m_newFreeCamera);
                    m_oldCamera.gameObject.SetActive(false);
                }
                else
                {
                    m_oldCamera.gameObject.SetActive(true);
                    Camera.SetupCurrent(m_oldCamera);
                    m_newFreeCamera.gameObject.SetActive(false);

                    SetActiveController(true);

                }
            }

            if (m_doFreeCamera)
            {
                if (m_newFreeCamera != null)
                {
                    // Steering runs only while Camera.main resolves to the free camera.
                    if (Camera.main.transform == m_newFreeCamera.transform)
                    {
                        float speedRot = 90;
                        float speedPos = 4;
                        float speedTrans = 10;
                        float spd1 = 0.25f;
                        float spd2 = 3f;

                        // Turns at 90 degrees per second per axis unit; pitch is clamped to plus
                        // or minus 90 so the view cannot flip over.
                        rotationX += Input.GetAxis("Mouse X") * speedRot * Time.deltaTime;
                        rotationY += Input.GetAxis("Mouse Y") * speedRot * Time.deltaTime;
                        rotationY = Mathf.Clamp(rotationY, -90.0f, 90.0f);

                        m_newFreeCamera.transform.localRotation = Quaternion.AngleAxis(rotationX, Vector3.up);
                        m_newFreeCamera.transform.localRotation *= Quaternion.AngleAxis(rotationY, Vector3.left);

                        // Base speed is 10 units per second. Shift gives 10 × 3 = 30 and Control
                        // gives 10 × 0.25 = 2.5. Q and E move along the camera's up axis at 4
                        // units per second regardless of modifiers.
                        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                        {
                            m_newFreeCamera.transform.position += m_newFreeCamera.transform.forward * (speedTrans * spd2) * Input.GetAxis("Vertical") * Time.deltaTime;
                            m_newFreeCamera.transform.position += m_newFreeCamera.transform.right * (speedTrans * spd2) * Input.GetAxis("Horizontal") * Time.deltaTime;
                        }
                        else if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                        {
                            m_newFreeCamera.transform.position += m_newFreeCamera.transform.forward * (speedTrans * spd1) * Input.GetAxis("Vertical") * Time.deltaTime;
                            m_newFreeCamera.transform.position += m_newFreeCamera.transform.right * (speedTrans * spd1) * Input.GetAxis("Horizontal") * Time.deltaTime;

                        }
                        else
                        {
                            m_newFreeCamera.transform.position += m_newFreeCamera.transform.forward * speedTrans * Input.GetAxis("Vertical") * Time.deltaTime;
                            m_newFreeCamera.transform.position += m_newFreeCamera.transform.right * speedTrans * Input.GetAxis("Horizontal") * Time.deltaTime;

                        }

                        if (Input.GetKey(KeyCode.Q))
                        {
                            m_newFreeCamera.transform.position += m_newFreeCamera.transform.up * speedPos * Time.deltaTime;
                        }
                        if (Input.GetKey(KeyCode.E))
                        {
                            m_newFreeCamera.transform.position -= m_newFreeCamera.transform.up * speedPos * Time.deltaTime;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Toggles the first object found of each listed type: the canvas, person controller,
        /// player, mouse look and character controller.
        /// </summary>
        static void SetActiveController(bool value)
        {
            Canvas _canvas = FindObjectOfType<Canvas>();
            _canvas.enabled = value;

            PersonController _ctrl = FindObjectOfType<PersonController>();
            _ctrl.enabled = value;

            global::Player _player = FindObjectOfType<global::Player>();
            _player.enabled = value;

            MouseLook _mLook = FindObjectOfType<MouseLook>();
            _mLook.enabled = value;

            CharacterController _cc = FindObjectOfType<CharacterController>();
            _cc.enabled = value;
        }

        void OnGUI()
        {
        }
    }
}
