/*
 * Collects pickup items that touch the collector's trigger, carries them as children, and keeps
 * other peers informed through the plank spawner's network view. OnTriggerEnter adds each new item
 * to pickedUpItems and its position to m_position; the two lists run in parallel and share
 * indices. It also tags the item as dragged on every peer. Update sends only position changes, and
 * AddCollectedItemsToInventory credits registered planks, announces their collection and empties
 * both lists.
 */
using UnityEngine;
using System.Collections.Generic;
using Valrara.Multiplayer.Plank;
using Valrara.Helper;

namespace Valrara.Multiplayer.Hook
{
    public class ValraraItemCollector : ItemCollector
    {
        /// <summary>
        /// Last position sent for the entry of pickedUpItems at the same index; every add or remove
        /// must touch both lists.
        /// </summary>
        List<Vector3> m_position = new List<Vector3>();

        /// <summary>
        /// Re-enables the collider that pickup disabled before handing the object back to the pool.
        /// Only pickedUpItems is emptied here; the caller clears m_position.
        /// </summary>
        public override void ClearCollectedItems()
        {
            foreach (var item in pickedUpItems)
            {
                if (item != null)
                {
                    Collider _c = item.GetComponent<Collider>();
                    if (_c != null)
                        _c.enabled = true;

                    PoolManager.singleton.ReturnToPool(item.iItem.index, item.gameObject);
                }
            }
            pickedUpItems.Clear();
        }

        public override void AddCollectedItemsToInventory()
        {
            if (GetItemCount() != 0)
            {
                DebugPlus.Log("AddCollectedItemsToInventory();");
                foreach (var item in pickedUpItems)
                {
                    if (item != null)
                    {
                        if (item.transform != null)
                        {
                            // Only items registered as planks by object name are credited; others
                            // are skipped here but still pooled by ClearCollectedItems. Units go
                            // in one at a time via GetItem, so amount 3 means three AddItem calls
                            // of 1.
                            if (ValraraPlankSpawner.GetPlankFromName(item.transform.name) != null) {
                                for (int i = 0; i < item.amount; i++)
                                {
                                    IItem _item = item.GetItem();
                                    PlayerInventory.Singleton.AddItem(_item.index, 1);
                                    
                                }
                                if (item.amount != 0)
                                {
                                    // Sent to all peers, this one included, so every copy returns
                                    // the plank to the pool and drops it from the registry.
                                    ValraraPlankSpawner._valraraPlankSpawner.m_networkView.RPC("RpcCollectPlank", RPCMode.All, item.transform.name, ((int)item.GetItem().index));
                                }
                            }


                        }
                    }
                }
                ClearCollectedItems();
                m_position.Clear();
            }
        }

        void OnTriggerEnter(Collider other)
        {
            // Bit test of the object's layer against the item mask: layer 8 gives 1 << 8 = 256,
            // which passes only if that bit is set in MASK_item.
            if ((1 << other.transform.gameObject.layer & (int)LayerMasks.MASK_item) != 0)
            {
                PickupItem item = other.transform.GetComponent<PickupItem>();
                if (item != null)
                {
                    Collider _c = item.GetComponent<Collider>();
                    if (_c != null)
                        _c.enabled = false;

                    other.transform.SetParent(transform);
                    if (!pickedUpItems.Contains(item))
                    {
                        m_position.Add(item.transform.position);
                        pickedUpItems.Add(item);

                        // Sent to all, this peer included, so the spawner stops server position
                        // sync for this plank and other peers ease it toward the given x and z.
                        ValraraPlankSpawner._valraraPlankSpawner.m_networkView.RPC("RpcTagPlankAsDragged",
                            RPCMode.All,
                            item.transform.name,
                            Network.player,
                            item.transform.position.x,
                            item.transform.position.z
                            );
                    }
                    SingletonGeneric<SoundManager>.Singleton.PlaySoundCopy("ItemCollector", transform.position, true, 0.8f, 1.2f);
                    if (pickupParticles != null)
                    {
                        pickupParticles.transform.position = other.transform.position;
                        pickupParticles.Play();
                    }
                }
            }
        }

        /// <summary>
        /// Removes at most one vanished item per frame and skips the rest of that frame, keeping
        /// both lists aligned; otherwise only items that moved since their last send produce an
        /// RpcDragPlank to the other peers.
        /// </summary>
        void Update()
        {
            for (int i = 0; i < pickedUpItems.Count; i++)
            {
                if (pickedUpItems[i] == null ||
                    pickedUpItems[i].transform == null)
                {
                    pickedUpItems.RemoveAt(i);
                    m_position.RemoveAt(i);
                    return;
                }

                if (m_position[i] != pickedUpItems[i].transform.position)
                {
                    m_position[i] = pickedUpItems[i].transform.position;

                    ValraraPlankSpawner._valraraPlankSpawner.m_networkView.RPC("RpcDragPlank",
                        RPCMode.Others,
                        pickedUpItems[i].transform.name,
                        pickedUpItems[i].transform.position.x,
                        pickedUpItems[i].transform.position.z);
                }
            }
        }
    }
}
