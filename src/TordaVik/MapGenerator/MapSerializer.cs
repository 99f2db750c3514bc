/*
 * Builds a map node from one folder. Each entry under "grounds" becomes a Ground loaded from a
 * mesh file beside map.json, each "jumpPads" entry a pad with a box collider, and each "blocks"
 * entry a mesh with collision from the BuildingBlocksFactory autoload. All of them go under a
 * Spatial named after the folder, and the spawn/goal pairs are returned beside it. The factory is
 * found through the main loop, so a tree holding /root/BuildingBlocksFactory must exist before
 * loading. A missing property or a JSON value of the wrong kind throws.
 */
using Godot;
using Game.LevelBuilder;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace TordaVik.MapGenerator
{
    /// <summary>
    /// Reads a map folder: map.json with its grounds, jump pads, blocks and spawn/goal pairs, and the
    /// ground meshes beside it.
    /// </summary>
    public static class MapSerializer
    {
        public struct SpawnGoalAndMap
        {
            public Spatial Map;
            // Each pair is [spawn, goal].
            public List<Vector3[]> SpawnsGoals;
        }

        /// <summary>
        /// Returns null when the folder or its map.json is missing.
        /// </summary>
        public static SpawnGoalAndMap? LoadSpawnGoalsAndMap(string folder)
        {
            string jsonPath = Path.Combine(folder, "map.json");
            if (!File.Exists(jsonPath))
            {
                return null;
            }
            JsonElement json = JsonDocument.Parse(File.ReadAllText(jsonPath)).RootElement;
            var map = new Spatial { Name = Path.GetFileName(folder) };

            foreach (JsonElement groundJson in json.GetProperty("grounds").EnumerateArray())
            {
                Ground ground = Ground.Load(Path.Combine(folder, groundJson.GetProperty("mesh").GetString()));
                // Enum.Parse is case-sensitive and throws on a name that GroundType lacks.
                var type = Enum.Parse<GroundProperties.GroundType>(groundJson.GetProperty("type").GetString());
                ground.GroundProperties = new GroundProperties(type);
                // The reactions and the ray channels look for lava and water on the collision body.
                if (type != GroundProperties.GroundType.Unknown)
                {
                    // The collision body is taken to be the ground's first child, and the group
                    // name is the type's name as text.
                    ground.GetChild<StaticBody>(0).AddToGroup(type.ToString());
                }
                map.AddChild(ground);
            }

            foreach (JsonElement padJson in json.GetProperty("jumpPads").EnumerateArray())
            {
                var jumpPad = new JumpPad
                {
                    Name = "JumpPad",
                    Translation = ToVector3(padJson.GetProperty("position")),
                    jumpPadProperties = new JumpPadProperties { Height = padJson.GetProperty("height").GetSingle() }
                };
                // Extents are half sizes, so each pad is a 3 by 0.2 by 3 box centred on its
                // position.
                jumpPad.AddChild(new CollisionShape { Shape = new BoxShape { Extents = new Vector3(1.5f, 0.1f, 1.5f) } });
                jumpPad.AddToGroup("jumppad");
                map.AddChild(jumpPad);
            }

            var factory = ((SceneTree)Engine.GetMainLoop()).Root.GetNode<BuildingBlocksFactory>("BuildingBlocksFactory");
            foreach (JsonElement blockJson in json.GetProperty("blocks").EnumerateArray())
            {
                // An unknown block name gives null and is skipped.
                MeshInstance block = factory.GetMeshWithCollision(blockJson.GetProperty("name").GetString());
                if (block == null)
                {
                    continue;
                }
                block.Translation = ToVector3(blockJson.GetProperty("position"));
                // Rotation is read as Euler angles in radians, as Spatial.Rotation takes them.
                block.Rotation = ToVector3(blockJson.GetProperty("rotation"));
                map.AddChild(block);
            }

            var spawnsGoals = new List<Vector3[]>();
            foreach (JsonElement pair in json.GetProperty("spawnsGoals").EnumerateArray())
            {
                // Only the first two elements count, spawn then goal; further elements are
                // ignored.
                spawnsGoals.Add(new[] { ToVector3(pair[0]), ToVector3(pair[1]) });
            }
            return new SpawnGoalAndMap { Map = map, SpawnsGoals = spawnsGoals };
        }

        private static Vector3 ToVector3(JsonElement json)
        {
            // Only the first three numbers are read; a shorter array throws.
            return new Vector3(json[0].GetSingle(), json[1].GetSingle(), json[2].GetSingle());
        }
    }
}
