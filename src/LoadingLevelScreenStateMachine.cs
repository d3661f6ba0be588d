/*
 * Starts the pending scene load in LoadingLevelScreen as soon as the animator enters the state
 * this behaviour sits on.
 */
using UnityEngine;

public class LoadingLevelScreenStateMachine : StateMachineBehaviour
{
    //////////////////////////////////////////////////////////////////////
    ////////////////////////////// UNITY /////////////////////////////////

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        LoadingLevelScreen.ReadyToLevelLoad();
    }
}
