/*
 * Moves a kinematic character from four-value actions: jump, forward, rotate and strafe. Each
 * physics frame it takes either sampled human input or the last action given by the agent and runs
 * MoveAgent. MoveAgent sets velocity according to a grounded or falling state, handles a ground
 * jump and one mid-air jump, turns the body and slides it. Jump pads launch it through
 * JumpPadJump, and Reset restores the starting state for a new episode.
 */
using Godot;
using System;

public class SmartNavMotion : KinematicBody
{
    [Flags]
    public enum Abilities
    {
        Jump = 0,
        DoubleJump = 1,
    }
    
    [Export]
    private float RunSpeed = 11.0f;

    [Export]
    private float JumpSpeed = 10.0f;
    
    [Export]
    private float Gravity = 20.0f;

    [Export]
    private float jumpPadOffset = 10.0f;
    
    [Export]
    private float AirControlAccel = 5;
    
    private float JumpTimeout = 0.3f;
    private int action_repeat = 1;
    private int time_step;
    private Abilities enabledAbilities;
    
    private Vector3 characterVelocity = Vector3.Zero;
    private MotionState currentMotion = MotionState.Falling;
    private float jumpDisabledTimer = 0.0f;
    private float doublejumpDisabledTimer = 0f;
    /// <summary>
    /// Set by a mid-air jump and cleared only on landing, through SetMotionState.
    /// </summary>
    private bool hasUsedDoubleJump = false;


    public bool HasAbility(Abilities query)
    {
        return enabledAbilities.HasFlag(query);
    }

    private void SetMotionState(MotionState newMotion)
    {
        // Setting the same state again does nothing, so staying grounded does not re-clear the
        // double jump.
        if (currentMotion == newMotion) return;

        switch (newMotion)
        {
            case MotionState.Grounded:
                hasUsedDoubleJump = false;
                break;
            case MotionState.Falling:
                break;
        }

        currentMotion = newMotion;
    }
    
    public Vector3 CharacterVelocity { get { return characterVelocity; } }
    public bool jumpAction { get; private set; }
    public float forwardAction { get; private set; }
    public float rotateAction { get; private set; }
    public float strafeAction { get; private set; }
    
    public void MoveAgent(float[] act, float deltaTime)
    {
        jumpAction = act[0] > 0;
        // Forward is clamped to [-0.6, 1] and then scaled by 1.1, giving [-0.66, 1.1]. Strafe
        // inputs in [-1, 1] become [-0.6, 0.6].
        forwardAction = Mathf.Clamp(act[1], -0.6f, 1f) * 1.1f;
        rotateAction = act[2];
        strafeAction = act[3] * 0.6f;
        
        Vector3 frontBack = (-Transform.basis.z) * forwardAction;
        Vector3 leftRight = (Transform.basis.x) * strafeAction;
        Vector3 directionOfTravel = frontBack + leftRight;
        // The combined direction is capped at length 1. Forward 1 with strafe 1 gives (1.1, 0.6),
        // about 1.25 long, which is normalized to 1; smaller inputs keep their magnitude.
        directionOfTravel = directionOfTravel.Length() > 1f ? directionOfTravel.Normalized() : directionOfTravel;

        switch (currentMotion)
        {
            case MotionState.Grounded:
                // On the ground, horizontal velocity is replaced outright, so changes of direction
                // are instant; y is left to the jump and the slide.
                characterVelocity.x = directionOfTravel.x * RunSpeed;
                characterVelocity.z = directionOfTravel.z * RunSpeed;
                break;
            
            case MotionState.Falling:
                // In the air, input only nudges horizontal velocity by AirControlAccel per second,
                // capped at RunSpeed, while gravity lowers y.
                Vector3 airVelocity = new Vector3(characterVelocity.x, 0, characterVelocity.z);
                airVelocity += directionOfTravel * AirControlAccel * deltaTime;
                if (airVelocity.LengthSquared() > RunSpeed * RunSpeed)
                {
                    airVelocity = airVelocity.Normalized() * RunSpeed;
                }
                characterVelocity.x = airVelocity.x;
                characterVelocity.z = airVelocity.z;
                characterVelocity.y -= Gravity * deltaTime;
                break;
        }

        if (jumpAction)
        {
            switch (currentMotion)
            {
                case MotionState.Grounded:
                    if(jumpDisabledTimer <= 0)
                    {
                        // A ground jump starts both timers, so a double jump must wait
                        // JumpTimeout. The state switches to Falling at once, so the floor snap is
                        // off for this frame's move.
                        characterVelocity.y = JumpSpeed;
                        jumpDisabledTimer = JumpTimeout;
                        doublejumpDisabledTimer = JumpTimeout;
                        SetMotionState(MotionState.Falling);
                    }
                    break;
                
                case MotionState.Falling:
                    if (HasAbility(Abilities.DoubleJump) && !hasUsedDoubleJump && doublejumpDisabledTimer <= 0)
                    {
                        characterVelocity.y = JumpSpeed;
                        jumpDisabledTimer = JumpTimeout;
                        hasUsedDoubleJump = true;
                    }
                    break;
            }
        }
            
        // A rotate value of 1 turns the body pi radians per second.
        Rotate(Vector3.Up, rotateAction * Mathf.Pi * deltaTime);

        // While grounded, a downward snap keeps the body on slopes and steps; in the air it is
        // zero so a jump can leave the floor.
        var groundedSnap = currentMotion == MotionState.Falling ? Vector3.Zero : Vector3.Down;
        // The arguments are: up is Vector3.Up, stop on slopes, at most 4 slides, a floor angle
        // limit of pi/4 rad, and infinite inertia. The returned velocity replaces the current one,
        // so blocked components are removed.
        characterVelocity = MoveAndSlideWithSnap(characterVelocity, groundedSnap, Vector3.Up, 
            true, 4, 0.785398f, true);

        if (IsOnFloor())
        {
            SetMotionState(MotionState.Grounded);
        }
        else
        {
            SetMotionState(MotionState.Falling);
        }

        // Timers count down after every move and may go below zero; every check uses <= 0.
        jumpDisabledTimer -= deltaTime;
        doublejumpDisabledTimer -= deltaTime;
    }

    /// <summary>
    /// Writes two flags and returns the offset past them, not a count.
    /// </summary>
    public int CollectObservations(float[] data, int offset)
    {
        data[offset++] = IsOnFloor() ? 1.0f : 0.0f;
        // This flag is 1 only when the double jump has been used and its timer has run out.
        data[offset++] = (hasUsedDoubleJump && doublejumpDisabledTimer <= 0) ? 1.0f : 0.0f;
        return offset;
    }

    public override void _Ready()
    {
        var sync = GetNode("/root/Spatial/Sync");
        // action_repeat sets how many physics frames pass between human input samples in
        // _PhysicsProcess.
        action_repeat = (int)sync.Get("action_repeat");
        Reset();
    }

    public void Reset()
    {
        this.enabledAbilities = Abilities.DoubleJump;
        this.characterVelocity = Vector3.Zero;
        this.currentMotion = MotionState.Falling;
        this.jumpDisabledTimer = 0.0f;
        this.doublejumpDisabledTimer = 0.0f;
        this.hasUsedDoubleJump = false;
        // The model action is zeroed so the body stands still until the next SetModelAction.
        this.modelAction = new float[4];
    }
    
    private enum MotionState
    {
        Grounded,
        Falling
    }

    private float[] modelAction = new float[4];
    private float[] humanAction = new float[4];
    private bool jumpPressed;
    private bool playerInputEnabled = true;

    public void DisablePlayerInput()
    {
        this.playerInputEnabled = false;
    }

    public void SetModelAction(float[] action)
    {
        Array.Copy(action, modelAction, action.Length);
    }

    public void JumpPadJump(TordaVik.MapGenerator.JumpPad jumpPad)
    {
        var targetHeight = jumpPad.jumpPadProperties.Height + jumpPadOffset;
        // v = sqrt(2 g h) rises exactly to height h. For example, Height 5 plus an offset of 10
        // gives h = 15, and with Gravity 20, v = sqrt(600), about 24.5. The double jump state is
        // left as it is.
        var jumpSpeed = Mathf.Sqrt(2 * Gravity * targetHeight);
        
        characterVelocity.y = jumpSpeed;
        
        this.jumpDisabledTimer = JumpTimeout;
        SetMotionState(MotionState.Falling);
    }
    
    public override void _PhysicsProcess(float delta)
    {
        time_step += 1;
        if (playerInputEnabled)
        {
            // Human input is sampled every action_repeat physics frames and held in between. A
            // jump pressed in between is kept for the next sample.
            jumpPressed |= Input.IsActionJustPressed("jump");
            if (time_step % action_repeat == 0) 
            {
                humanAction[0] = jumpPressed ? 1 : 0;
                jumpPressed = false;
                humanAction[1] = Input.GetActionStrength("forward") - Input.GetActionStrength("back");
                humanAction[2] = Input.GetActionStrength("ccw") - Input.GetActionStrength("cw");
                humanAction[3] = Input.GetActionStrength("right") - Input.GetActionStrength("left");
            }

            MoveAgent(humanAction, delta);
        }
        else
        {
            // The model path runs every physics frame with the latest action, which is held until
            // replaced.
            MoveAgent(modelAction, delta);
        }
    }
}
