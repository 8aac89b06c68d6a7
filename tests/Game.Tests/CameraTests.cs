using BlackTheFall;
using StandIn;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // PlayerCameraController on the main camera, following the player along the camera trigger cubes that
    // PreprocessSpline finds on the player's spline (as the editor bakes them into the scene).
    public class CameraTests
    {
        BlackController _player;
        PlayerCameraController _camera;
        Spline _spline;

        // Cubes Z (x -4..1) and A (x 4..6) with the camera 2 m high, B (x 9..13, with the given transition) and
        // C (x 16..18) 4 m high, on the spline; the player starts at x 2.
        CameraTriggerCube[] Stage(CameraTriggerCube.CAM_TRANSITION transitionB = CameraTriggerCube.CAM_TRANSITION.DISTANCE_BASED)
        {
            _player = PlayerTests.Stage();
            _spline = Object.FindObjectOfType<Spline>();
            _spline.transform.GetChild(0).position = new Vector3(-10f, 0f, 0f);
            GameDataManager.Instance.SpawnData.Distance = 12f;
            PreprocessSpline preprocess = _spline.gameObject.AddComponent<PreprocessSpline>();
            CameraTriggerCube[] cubes = { Cube("Z", -4f, 1f, 2f), Cube("A", 4f, 6f, 2f), Cube("B", 9f, 13f, 4f), Cube("C", 16f, 18f, 4f) };
            cubes[2].Transition = transitionB;
            preprocess.DetectCameraTriggerCubes();
            GameObject go = Camera.main.gameObject;
            go.SetActive(false);
            go.AddComponent<Rigidbody>().isKinematic = true;
            go.AddComponent<ScreenFader>().enabled = false;
            _camera = go.AddComponent<PlayerCameraController>();
            _camera.cullDistances = new float[0];
            go.SetActive(true);
            _player.Spawn();
            Host.Step(2);
            return cubes;
        }

        CameraTriggerCube Cube(string name, float x0, float x1, float height)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            go.tag = "CameraTrigger";
            go.transform.position = new Vector3((x0 + x1) / 2f, 0f, 0f);
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(x1 - x0, 4f, 4f)) };
            go.AddComponent<MeshRenderer>();
            foreach (float x in new[] { x0, x1 })
            {
                GameObject face = NpcRig.Child(go, name + x);
                face.transform.position = new Vector3(x, 0f, 0f);
                face.AddComponent<MeshRenderer>();
                face.AddComponent<CameraTriggerFace>();
            }
            CameraTriggerCube cube = go.AddComponent<CameraTriggerCube>();
            cube.Spline = _spline;
            cube.followingCam_height = new[] { height, height };
            go.SetActive(true);
            return cube;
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
            Assert.Equal(1f, top);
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
