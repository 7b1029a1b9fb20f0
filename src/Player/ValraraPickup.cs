/*
 * Handles the local player's pickups in a networked game. Update raycasts at the cursor and shows
 * a prompt for items that can be picked up. On the use button it calls PickupItem, or falls back
 * to PickupWithTag. PickupItem tells the other peers, removes the item from the local drop or
 * plank registry and returns its object to the pool, then credits the inventory; if any of that
 * throws, the inventory is left unchanged.
 */
using UnityEngine;
using Valrara.Multiplayer.Plank;
using Valrara.Helper;

namespace Valrara.Multiplayer.Player
{
    public class ValraraPickup : Pickup
    {
        public override void PickupItem(PickupItem pickup)
        {
            // Nothing happens unless the item allows pickup and the player is within reach of it.
            if (pickup.canBePickedUp && global::Player.IsWithingDistance(pickup.transform.position))
            {
                DebugPlus.Log("Local ValraraPickupItem [ObjectName: " + pickup.transform.name + "] processing.");
                if (pickup.isDropped)
                {
                    try
                    {
                        // Sent only when another peer can receive it: a server with connections,
                        // or any client. The third argument marks the kind, 1 for a drop and 0 for
                        // a world item, and drops carry index 0.
                        if (Network.connections.Length > 0 || Network.isClient)
                        {
                            ValraraPlayerEvents._valraraPlayerEvents.m_networkView.RPC("RpcOnIPickup", RPCMode.Others,
                                                                                  new object[]
                                                                                  {
                                                                                      Network.player,
                                                                                      pickup.transform.name,
                                                                                      1,
                                                                                      ((int)0)
                                                                                  }
                                                                                    );
                        }

                        // A drop missing from the registry is only logged; the object is still
                        // pooled, always under Drop_Mine.
                        var _drop = ValraraPlayerEvents.GetDrop(pickup.transform.name);
                        if (_drop != null)
                            ValraraPlayerEvents.m_dropData.Remove(_drop);
                        else
                            DebugPlus.LogError("Local ValraraPickupItem, Failed m_drop == null.");

                        PoolManager.singleton.ReturnToPool(ItemIndex.Drop_Mine, pickup.transform.gameObject);

                        DebugPlus.Log("Local ValraraPickupItem [ObjectName: " + pickup.transform.name + " ] was removed <ResturToPool> <Drop>");
                    }
                    catch (System.Exception _e)
                    {
                        // Returning from either catch skips the animation and the inventory credit
                        // below, so a failed removal adds nothing.
                        DebugPlus.LogError("Fatal to proccess ValraraPickupItem <isDropped>");
                        DebugPlus.LogException(_e);
                        return;
                    }
                }
                else
                {
                    try
                    {
                        if (Network.connections.Length > 0 || Network.isClient)
                        {
                            ValraraPlayerEvents._valraraPlayerEvents.m_networkView.RPC("RpcOnIPickup", RPCMode.Others, 
                                                                                  new object[]
                                                                                  {
                                                                                      Network.player, 
                                                                                      pickup.transform.name, 
                                                                                      0, 
                                                                                      ((int)pickup.iItem.index)  
                                                                                  }
                                                                                    );
                        }

                        // World items are looked up as planks by object name and pooled under
                        // their own item index.
                        var _plank = ValraraPlankSpawner.GetPlankFromName(pickup.transform.name);
                        if (_plank != null)
                            ValraraPlankSpawner.m_planks.Remove(_plank);
                        else
                            DebugPlus.LogError("Local ValraraPickupItem, Failed m_plank == null.");

                        PoolManager.singleton.ReturnToPool(pickup.iItem.index, pickup.transform.gameObject);

                        DebugPlus.Log("Local ValraraPickupItem [ObjectName: " + pickup.transform.name + " ] was removed <ReturnToPool> <Plank>");
                    }
                    catch (System.Exception _e)
                    {
                        DebugPlus.LogError("Fatal to process ValraraPickupItem <!isDropped>");
                        DebugPlus.LogException(_e);
                        return;
                    }
                }


                PlayerAnimator.SetAnimation(PlayerAnimation.PullOutItem, false);

                // Items with a dropper are credited one unit per GetItem call, so amount 3 gives
                // three AddItem calls of 1; others add iItem with the full amount at once.
                if (pickup.dropper != null)
                {
                    for (int i = 0; i < pickup.amount; i++)
                    {
                        IItem _item = pickup.GetItem();
                        PlayerInventory.Singleton.AddItem(_item.index, 1);
                    }
                }
                else
                    PlayerInventory.Singleton.AddItem(pickup.iItem, pickup.amount);
            }
        }

        /// <summary>
        /// Same gating as the other per-frame code: the game has started, the network is running
        /// and the local player exists.
        /// </summary>
        void Update()
        {
            if (!ValraraMaestro.m_gameStarted)
                return;

            if (!Network.isClient && !Network.isServer)
                return;

            if (ValraraMaestro.m_myPlayer == null)
                return;

            // Cast within the player's use distance against pickupMask; _pickupItem stays null
            // when nothing, or something that is not a pickup, is hit.
            RaycastHit _info = Helper.Helper.HitAtCursor(global::Player.UseDistance, pickupMask);

            PickupItem _pickupItem = null;
            if (_info.transform != null)
            {
                _pickupItem = _info.transform.GetComponent<PickupItem>();
                if (_pickupItem != null)
                {
                    if (_pickupItem.canBePickedUp)
                    {
                        CanvasHelper.singleton.SetDisplayText("Pickup\n'" + _pickupItem.iItem.displayName + "'", true);
                    }
                }
                
                // prevItem tracks the last hovered object, so the prompt is cleared once when the
                // cursor moves to a non-pickup or to nothing, not every frame.
                if (prevItem != _info.transform.gameObject)
                {
                    if (_pickupItem == null) CanvasHelper.singleton.SetDisplayText(false);
                    prevItem = _info.transform.gameObject;
                }
            }
            else
            {
                if (prevItem != null)
                {
                    prevItem = null;
                    CanvasHelper.singleton.SetDisplayText(false);
                }
            }

            if (Input.GetButtonDown("UseButton"))
            {
                // A pickup item takes priority and returns early; otherwise PickupWithTag receives
                // the hit transform.
                if (_pickupItem != null)
                {
                    PickupItem(_pickupItem);
                    return;
                }

                PickupWithTag(_info.transform);
            }
        }
    }

}
