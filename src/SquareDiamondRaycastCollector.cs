/*
 * Casts a fixed grid of rays from the parent body and writes the hit results into an observation
 * buffer. BuildCache computes squareSize squared ray directions once, in the body's frame,
 * arranging the grid's diagonals as elevation rings. CollectRayCasts rotates those directions by
 * the body's current rotation on each call, casts them, and writes one value per ray per channel:
 * channel 1 for lava, 2 for water, 0 for anything else hit.
 */
using Godot;
using System;
using Godot.Collections;

public class SquareDiamondRaycastCollector : Node
{
    [Export]
    public bool debugRayCasts;
    
    [Export]
    private int squareSize = 8;

    [Export]
    private float rayCastLength = 17;
    
    [Export]
    private float horizontalFovDeg = 180;
    
    [Export]
    private float verticalFovDeg = 180;

    [Export]
    private int numRayCastChannels = 3;

    public int rayCount { get; private set; }

    private Godot.Vector3[] rayDirCache;
    
    KinematicBody body;
    private Godot.Color[] debugColours = {
        new Godot.Color(0, 1, 0, 1),
        new Godot.Color(1, 0, 0, 1),
        new Godot.Color(0, 0, 1, 1),
    };

    private Godot.Collections.Array raycastExclusions;
    
    public override void _Ready()
    {
        body = GetParent<KinematicBody>();
        raycastExclusions = new Godot.Collections.Array() { body };
        BuildCache();
    }

    public override void _PhysicsProcess(float deltaTime)
    {
        if (debugRayCasts)
        {
            CollectRayCasts(new float[GetRayCount()], 0);
        }
    }
    
    void BuildCache()
    {
        rayCount = squareSize * squareSize;
        rayDirCache = new Godot.Vector3[rayCount];
        float horFOVRad = Mathf.Pi * horizontalFovDeg / 180;
        float verFOVRad = Mathf.Pi * verticalFovDeg / 180;
        
        int maxElevationAngleIndicesFromFront = (2 * squareSize - 1);
        float elevationStepRad = verFOVRad / (maxElevationAngleIndicesFromFront + 1);
        
        for (int i = 0; i < rayCount; i++)
        {
            // Cell i sits at row i / squareSize and column i % squareSize; its diagonal, row plus
            // column, chooses its elevation ring. With size 8 the ids run from 0 to 14, giving 15
            // rings and an elevation step of verFOV / 16.
            int elevationId = (i % squareSize + i / squareSize);

            int casterIndexOnRing = 0;
            // casterIndexOnRing counts the earlier cells on the same diagonal, which gives this
            // ray's position within its ring.
            for (int j = 0; j < i; j++)
            {
                int jElevationId = (j % squareSize + j / squareSize);
                if (jElevationId == elevationId)
                {
                    casterIndexOnRing += 1;
                }
            }

            // Ring sizes rise from 1 to 8 and fall back to 1: id 8 gives 2*8 - 8 - 1 = 7, and all
            // 15 rings together hold 64 rays.
            int numberOfCastersForCurrentElevationRing = elevationId + 1;
            if (elevationId + 1 > this.squareSize)
                numberOfCastersForCurrentElevationRing = 2 * squareSize - elevationId - 1;

            float rayStepRad = horFOVRad / (numberOfCastersForCurrentElevationRing + 1);
            // Rays are spread evenly inside the horizontal field of view, with none on the edges.
            // A ring of one ray with a 180° view gets a step of pi/2, so its azimuth is -pi/2 +
            // pi/2 = 0, straight ahead.
            float azimuthAngle = -horFOVRad / 2 + (casterIndexOnRing + 1) * rayStepRad;
            // Ring 0 points lowest, at -pi/2 + pi/16 with a 180° vertical view.
            float elevationAngle = -verFOVRad / 2 + (elevationId + 1) * elevationStepRad;

            var rayAngles = new Godot.Vector3(elevationAngle, azimuthAngle, 0);
            var rayRotation = new Quat(rayAngles);

            rayDirCache[i] = rayRotation.Xform(Godot.Vector3.Forward);
        }
    }

    (int, float) GetHitChannelAndDist(Godot.Collections.Dictionary hitResult)
    {
        if (hitResult.Count == 0)
        {
            // An empty result is a miss, and channel -1 matches no channel, so every channel gets
            // 0.
            return (-1, 0);
        }

        var bodyPos = body.Translation;
        var hitPos = (Godot.Vector3) hitResult["position"];
        // Nearness is 1 - d / length: a hit 8.5 away with length 17 gives 0.5, and nearer hits
        // approach 1.
        var distance = 1 - ((hitPos - bodyPos).Length() / this.rayCastLength);
        var collider = (CollisionObject)hitResult["collider"];
        int channel = collider.IsInGroup("lava") ?
            1 : (collider.IsInGroup("water") ? 2 : 0);
        return (channel, distance);
    }


    public int GetRayCount()
    {
        return squareSize * squareSize * numRayCastChannels;
    }
    
    public int CollectRayCasts(float[] rayCastBuffer, int offset)
    {
        var debugDraw = GetNode("/root/DebugDraw");

        var bodyQuat = body.Transform.basis.RotationQuat();

        for (int i = 0; i < rayCount; ++i)
        {
            
            Godot.Vector3 rayDir = bodyQuat.Xform(rayDirCache[i]);
            var from = body.Translation;
            var to = body.Translation + rayDir * rayCastLength;
            // The ray leaves out the body itself. The mask clears only bit 0, so buildings on
            // layer 29 and ground on layer 31 are both hit.
            var hitResult = body.GetWorld().DirectSpaceState.IntersectRay(from, to, raycastExclusions, 4294967294, true, false);
            var (hitChannelVal, distance) = GetHitChannelAndDist(hitResult);
            
            for (int j = 0; j < this.numRayCastChannels; ++j)
            {
                // Layout is channel-major: ray i in channel j goes to offset + j * rayCount + i,
                // so each channel is one contiguous block.
                var channelOffset = this.rayCount * j;
                float output = j == hitChannelVal ? distance : 0;
                rayCastBuffer[offset + i + channelOffset] = output;
            }
            
            if (debugRayCasts)
            {
                if (hitChannelVal >= 0)
                {
                    var hitPos = (Godot.Vector3) hitResult["position"];
                    debugDraw.Call("draw_line_3d", from, hitPos, this.debugColours[hitChannelVal % this.debugColours.Length]);
                } else {
                    debugDraw.Call("draw_line_3d", from, to, new Godot.Color(1, 1, 1, 1));
                }
            }
        }
        
        // The number of values written equals GetRayCount, so the caller can advance its offset by
        // it.
        return rayCount * numRayCastChannels;
    }
}
