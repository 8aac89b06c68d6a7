/*
 * Loading job that enables the ReflectionProbe on its GameObject and, unless the probe is baked,
 * renders it once and reports done when that render finishes. Finish removes only this job
 * component, not the probe.
 */
using UnityEngine;

namespace BlackTheFall
{
  public class LoadingJob_ReflectionProbe : LoadingJob
  {
    int			 	        _renderId;    
    bool              _render;
    ReflectionProbe   _pr;
    
    public override LoadingJobPriority GetPriority()
    {
      return LoadingJobPriority.REFLECTION_PROBES;
    }   

    public override void Run(bool flush)
    {
      if (_pr == null)
      {
        _pr = GetComponent<ReflectionProbe>();
        _pr.enabled = true;

        // Without flush, the first call only enables the probe, and rendering starts on the next
        // Run.
        if (!flush)
          return;
      }

      if (_pr.mode == UnityEngine.Rendering.ReflectionProbeMode.Baked)
        return;

      if (_render == false)
      {
        _render = true;
        _renderId = _pr.RenderProbe();
      } 
    }

    public override bool IsDone()
    {
      if (_pr != null)
      {
        if (_pr.mode == UnityEngine.Rendering.ReflectionProbeMode.Baked)
          return true;

        return (_render && _pr.IsFinishedRendering(_renderId));
      }
      
      return false;
    }   

    public override void Finish()
    {
      Destroy(this);
    }
  }

}
