/*
 * Logs its stringProperty at Awake and Start, then logs an error each time accumulated frame time
 * passes printInterval.
 */
using System.Diagnostics;
using UnityEngine;

public class TestSOLRORELDll : MonoBehaviour {
    public string stringProperty;
    public float printInterval = 5.0f;
    private float currentPrintInterval;

    void Awake() {
        UnityEngine.Debug.Log("TestSOLRORELDll.Awake " + stringProperty);
    }

    // Use this for initialization
    void Start() {
        UnityEngine.Debug.Log("TestSOLRORELDll.Start " + stringProperty);
    }

    void Update() {
        currentPrintInterval += Time.deltaTime;
        if (currentPrintInterval > printInterval) {
            // Resets to zero rather than subtracting, so any overshoot past printInterval is
            // dropped.
            currentPrintInterval = 0.0f;
            UnityEngine.Debug.LogError("TestSOLRORELDll update " + stringProperty);
        }
    }

}
