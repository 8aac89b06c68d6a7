/*
 * Static helpers for reading and writing Animator parameters and checking state names, plus one
 * process-wide "gameplay last state" string. Callers record that string through the setter. The
 * gameplay checks return true when the animator's current or next state has the given name, or
 * when the recorded string equals it. The visual checks look only at the animator.
 */
using UnityEngine;

public class AnimatorUtils  {
    /// <summary>
    /// Static, so every caller and every Animator shares this one value; it stays null until
    /// SetGameplayAnimatorLastState is first called.
    /// </summary>
    private static string animatorGameplayLastState;

    public static void SetGameplayAnimatorLastState(string _gameplayAnimationState){
        animatorGameplayLastState = _gameplayAnimationState;        
    }

    public static string GetGameplayAnimatorLastState( ){
       return animatorGameplayLastState;
    }

    public static bool CheckGameplayAnimatorCurrentStateInfoName( Animator _animator , int _layer , string _visualAnimationState)
   {
       // The recorded name counts as a match even when the animator is in another state. For
       // example, after setting "Jump", asking for "Jump" returns true while the animator plays
       // "Idle".
       return _animator.GetCurrentAnimatorStateInfo(_layer).IsName(_visualAnimationState) || animatorGameplayLastState == _visualAnimationState ;

   }

   public static bool CheckVisualAnimatorCurrentStateInfoName( Animator _animator , int _layer , string _visualAnimationState)
   {
       return _animator.GetCurrentAnimatorStateInfo(_layer).IsName(_visualAnimationState);
   }

   public static bool CheckVisualAnimatorNextStateInfoName( Animator _animator , int _layer , string _name)
   {
       return (_animator.GetNextAnimatorStateInfo(_layer).IsName(_name));
   }

   public static bool CheckGameplayAnimatorNextStateInfoName( Animator _animator , int _layer , string _visualAnimationState)    
   {
       return _animator.GetNextAnimatorStateInfo(_layer).IsName(_visualAnimationState)  || animatorGameplayLastState == _visualAnimationState;
   }

   public static void SetAnimatorParameter( Animator _animator , string _paramName , float _value)
   {
      _animator.SetFloat(_paramName , _value); 
   }

   public static void SetAnimatorParameter( Animator _animator , string _paramName , bool _value)
   {
      _animator.SetBool(_paramName , _value); 
   }

   public static void SetAnimatorParameter( Animator _animator , string _paramName , int _value)
   {
      _animator.SetInteger(_paramName , _value); 
   }

   /// <summary>
   /// The third argument is never read; it only selects this overload over the int and float
   /// getters, so passing false calls GetBool.
   /// </summary>
   public static bool GetAnimatorParameter( Animator _animator , string _paramName ,bool nothing)
   {
     return _animator.GetBool(_paramName); 
   }

   public static int GetAnimatorParameter( Animator _animator , string _paramName , int i)
   {
     return _animator.GetInteger(_paramName); 
   }

   public static float GetAnimatorParameter( Animator _animator , string _paramName , float i)
   {
     return _animator.GetFloat(_paramName); 
   }
}
