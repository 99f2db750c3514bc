/*
 * Builds a lookup from name to mesh out of the exported meshes when the node is ready, then hands
 * out new mesh instances with static trimesh collision on request. The key is the resource file
 * name without its last extension. Every instance it returns has its body on collision layer 29
 * instead of layer 0, and also has mask bit 0 cleared.
 */
using Godot;
using System;
using System.Collections.Generic;

public class BuildingBlocksFactory : Godot.Node
{
    [Export]
    public Mesh[] BuildingMeshs;

    public override void _Ready()
    {
        foreach (Mesh bm in BuildingMeshs)
        {
            var resourceName = bm.ResourcePath;
            var resourcePaths = resourceName.Split('/');
            string mesh_name = resourcePaths[resourcePaths.Length - 1];
            var meshNameArray = mesh_name.Split('.');
            string buildingName = meshNameArray[meshNameArray.Length - 2];
            BlockMap[buildingName] = bm;
        }
    }
    
    private Godot.Collections.Dictionary<string, Mesh> BlockMap = new Godot.Collections.Dictionary<string, Mesh>();

    public MeshInstance GetMeshWithCollision(string meshName)
    {
        if (BlockMap.ContainsKey(meshName))
        {
            MeshInstance mesh = new MeshInstance
            {
                Mesh = BlockMap[meshName]
            };
            mesh.CreateTrimeshCollision();
            // CreateTrimeshCollision adds the StaticBody as the instance's first child, which is
            // why index 0 is read.
            StaticBody staticBody = mesh.GetChild<StaticBody>(0);
            staticBody.SetCollisionMaskBit(0, false);
            staticBody.SetCollisionLayerBit(0, false);
            staticBody.SetCollisionLayerBit(29, true);
            return mesh;
        } else {
            return null;
        }
    }
}
