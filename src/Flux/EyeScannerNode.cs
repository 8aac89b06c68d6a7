/*
 * Flux graph node that switches an eye scanner's scan toggle on with Start and off with Stop, and
 * on reset restores the value the toggle had at initialization.
 */
using UnityEngine;
using Flux;
using BlackTheFall;

namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Eye scanner", "Actors", "1 0.62 0.226")]
    public class EyeScannerNode : Node
    {
        public EyeScanner scanner;
        
        [InputCommandPort("Start", "OnStartScan")]
        CommandPort start;
        
        [InputCommandPort("Stop", "OnStopScan")]
        CommandPort stop;

        /// <summary>
        /// Holds the toggle value read in _Init, which _Reset writes back.
        /// </summary>
        bool _initToggle;
        
        protected override void _Init()
        {
            _initToggle = scanner.scanToggle;
        }
        
        protected override void _Reset()
        {
            scanner.scanToggle = _initToggle;
        }

        private void OnStartScan()
        {
            scanner.scanToggle = true;
        }

        private void OnStopScan()
        {
            scanner.scanToggle = false;
        }
    }
}
