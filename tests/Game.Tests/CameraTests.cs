using BlackTheFall;
using StandIn;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // PlayerCameraController on the start's game camera, following the player along the camera trigger cubes
    // that PreprocessSpline finds on the player's spline (as the editor bakes them into the scene).
    public class CameraTests
    {
        BlackController _player;
        PlayerCameraController _camera;

        // The start's section: cubes Z (x -4..-0.5) and A (x 4..6) with the camera 2 m high, B (x 9..13, with the
        // given transition) and C (x 16..18) 4 m high; the player starts at x 2.
        CameraTriggerCube[] Stage(CameraTriggerCube.CAM_TRANSITION transitionB = CameraTriggerCube.CAM_TRANSITION.DISTANCE_BASED)
        {
            TestWorld.Reset();
            Play.ToGame();
            _player = Play.Player;
            _camera = GameManager.Instance.PlayerCamera;
            CameraTriggerCube[] cubes = Object.FindObjectsOfType<CameraTriggerCube>();
            System.Array.Sort(cubes, (a, b) => a.transform.position.x.CompareTo(b.transform.position.x));
            cubes[2].Transition = transitionB;
            return cubes;
        }

        Vector3 Cam { get { return _camera.transform.position; } }

        static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f)
        {
            Assert.True((expected - actual).magnitude < tolerance, expected + " != " + actual);
        }

        // following camera: 2 m ahead along the spline, `height` up and 5 m to its right (-z for a spline along +x)
        Vector3 View(float height)
        {
            return _player.transform.position + new Vector3(2f, height, -5f);
        }

        [Fact]
        public void FollowsThePlayerAndBlendsBetweenCubes()
        {
            Stage();
            _camera.ActivateTeleport();
            Host.Step(2);
            Near(View(2f), Cam);
            Host.SetAxis("Horizontal", 1f);
            Host.SetButton("Run", true);
            float between = 0f;
            for (int i = 0; i < 240 && _player.transform.position.x < 12f; i++)
            {
                Host.Step(1);
                if (between == 0f && _player.transform.position.x > 11f)
                    between = Cam.y;
            }
            Assert.InRange(between, 2.3f, 3.7f);
            Host.SetAxis("Horizontal", 0f);
            Host.Step(180);
            // inside B the view blends from its entry face (A's height) to its exit face (B's own)
            Near(View(2f + (_player.transform.position.x - 9f) / 2f), Cam, 0.1f);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void ShakesWithTheControllerAndTeleports()
        {
            Stage();
            _camera.ActivateTeleport();
            Host.Step(2);
            Assert.True(_camera.CameraShake(new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(0.5f, 0.5f), 0.05f, true));
            float[] ys = new float[10];
            for (int i = 0; i < ys.Length; i++)
            {
                Host.Step(2);
                ys[i] = Cam.y - 2f;
            }
            Assert.Contains(0.5f, ys);
            Assert.Contains(-0.5f, ys);
            Assert.Equal(0.5f, PlayerTests.Rumble());
            Assert.False(_camera.CameraShake(new Vector2(0.1f, 0.1f), Vector2.zero, Vector2.one, 0.05f, true));
            Host.Step(30);
            Near(View(2f), Cam);
            Assert.Equal(0f, PlayerTests.Rumble());
            // moved away, the camera lags with its inertia, and a teleport puts it on its view at once
            _player.SetCharPos(new Vector3(4f, 0f, 0f));
            Host.Step(2);
            Assert.True((View(2f) - Cam).magnitude > 0.5f);
            _camera.ActivateTeleport();
            Host.Step(2);
            Near(View(2f), Cam);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void EnteringAFadeCubeFadesThroughTheScreenFader()
        {
            CameraTriggerCube[] cubes = Stage(CameraTriggerCube.CAM_TRANSITION.FADE);
            ScreenFader fader = _camera.GetComponent<ScreenFader>();
            cubes[2].fadeBasedTransitionDuration = 0.2f;
            Host.SetAxis("Horizontal", 1f);
            Host.SetButton("Run", true);
            for (int i = 0; i < 240 && !fader.enabled; i++)
                Host.Step(1);
            Assert.True(fader.enabled);
            Assert.Equal(1, fader.fadeDir);
            float top = 0f;
            for (int i = 0; i < 30; i++)
            {
                Host.Step(1);
                top = Mathf.Max(top, fader.Alpha);
            }
            Assert.Equal(1f, top, 3);
            Assert.Equal(-1, fader.fadeDir);
            Host.Step(30);
            Assert.Equal(0f, fader.Alpha);
            Assert.False(fader.enabled);
            Assert.Empty(Host.Exceptions);
        }

        // An isolated cube's view: a following cube's biases from its exit face's spline vectors around the
        // player, a static cube's own position and orientation.
        [Fact]
        public void IsolatedCubeViewsFollowOrStayStatic()
        {
            CameraTriggerCube[] cubes = Stage();
            _camera.SetCameraTypeAsIsolated(cubes[0], CameraTriggerCube.CAM_TRANSITION.FADE);
            Host.Step(2);
            Near(View(2f), Cam);
            CameraTriggerCube still = cubes[1];
            still.SetCamType(CameraTriggerCube.CAM_CUBE_SETTINGS.ISOLATED, CameraTriggerCube.CAM_TYPE.STATIC);
            still.staticCam_pos[0] = new Vector3(3f, 6f, -8f);
            still.staticCam_orientation[0] = Quaternion.LookRotation(Vector3.forward);
            _camera.SetCameraTypeAsIsolated(still, CameraTriggerCube.CAM_TRANSITION.FADE);
            Host.Step(2);
            Near(new Vector3(3f, 6f, -8f), Cam);
            Assert.True(Vector3.Angle(_camera.transform.forward, Vector3.forward) < 0.1f);
            Assert.Empty(Host.Exceptions);
        }
    }
}
