/*
 * Serializable data shapes for a saved game: the shark, each player with position, rotation, items
 * and nickname, placed entities, chests with their contents, and a target name. Positions and
 * rotations are stored as plain float classes whose constructors copy from a Unity Vector3 and
 * whose ToVector3 converts back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valrara.Multiplayer.Data
{
    [Serializable]
    public class ValraraGameSave
    {
        /// <summary>
        /// Starts null, unlike the lists, so code reading a save has to check it.
        /// </summary>
        public ValraraGameSave_Shark m_shark = null;
        public List<ValraraGameSave_Player> m_player = new List<ValraraGameSave_Player>();
        public List<ValraraGameSave_Entity> m_entitys = new List<ValraraGameSave_Entity>();
        public List<ValraraGameSave_EntityChest> m_chest = new List<ValraraGameSave_EntityChest>();
        public string m_tagetName = string.Empty;
    }

    [Serializable]
    public class ValraraGameSave_Shark
    {
        public ValraraGameSave_Vector2 m_sharkPosition;
        public int health;
    }

    [Serializable]
    public class ValraraGameSave_Player
    {
        public ValraraGameSave_Vector3 m_position;
        public ValraraGameSave_Vector3 m_rotation;
        /// <summary>
        /// The same item class serves player inventories, chest contents and the static item list
        /// of a RealPlayer.
        /// </summary>
        public List<ValraraGameSave_PlayerInventoryItem> m_items = new List<ValraraGameSave_PlayerInventoryItem>();
        public string m_nickName = string.Empty;
    }

    [Serializable]
    public class ValraraGameSave_PlayerInventoryItem
    {
        public int m_itemID;
        public int m_itemCount;
    }

    [Serializable]
    public class ValraraGameSave_Entity
    {
        public ValraraGameSave_Vector3 m_position;
        /// <summary>
        /// Euler angles carried in the same three-float class as positions.
        /// </summary>
        public ValraraGameSave_Vector3 m_eulerRotation;
        public int entityID;
        public string entitySting;
        public int health;
    }

    [Serializable]
    public class ValraraGameSave_EntityChest : ValraraGameSave_Entity
    {
        /// <summary>
        /// Has no initializer, so it is null until filled, unlike the player's item list.
        /// </summary>
        public List<ValraraGameSave_PlayerInventoryItem> m_items;
    }

    [Serializable]
    public class ValraraGameSave_Vector3
    {
        public float x;
        public float y;
        public float z;

        /// <summary>
        /// Leaves x, y and z at zero.
        /// </summary>
        public ValraraGameSave_Vector3()
        {

        }

        public ValraraGameSave_Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public ValraraGameSave_Vector3(Vector3 vector)
        {
            this.x = vector.x;
            this.y = vector.y;
            this.z = vector.z;
        }

        public Vector3 ToVector3()
        {
            return new Vector3(x, y, z);
        }
    }

    [Serializable]
    public class ValraraGameSave_Vector2
    {
        public float x;
        public float y;

        public ValraraGameSave_Vector2()
        {

        }

        public ValraraGameSave_Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        /// <summary>
        /// Keeps x and y of the Vector3 and drops z.
        /// </summary>
        public ValraraGameSave_Vector2(Vector3 vector)
        {
            this.x = vector.x;
            this.y = vector.y;
        }

        /// <summary>
        /// Rebuilds with z set to 0, so a vector (1, 2, 3) stored here comes back as (1, 2, 0).
        /// </summary>
        public Vector3 ToVector3()
        {
            return new Vector3(x, y);
        }
    }
}
