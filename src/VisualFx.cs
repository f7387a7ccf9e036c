/*
 * Makes display-only copies of registered prefabs by instantiating them under a hidden holder and
 * stripping components, then hands them out detached at the scene root. TickAll passes the local
 * player to a fixed list of per-frame updaters. Both clone methods share one inactive holder that
 * survives scene loads, so copies are inactive, and their components don't start up, while they
 * are being stripped. Either method returns null when ZNetScene isn't ready, the prefab isn't
 * found, a component can't be removed, or anything throws.
 */
using UnityEngine;

namespace ValheimRogue
{
    public static class VisualFx
    {
        private static GameObject _holder;

        /// <summary>
        /// Removes only components whose type name is in removeComponents. Removal repeats for up
        /// to six passes, because CanRemove holds back some core types while their dependents are
        /// present. A later pass can succeed once those dependents, if listed, have gone. If any
        /// listed type is still present at the end, the whole copy is destroyed.
        /// </summary>
        public static GameObject CloneVisual(string prefabName, string[] removeComponents)
        {
            try
            {
                if (ZNetScene.instance == null) return null;
                GameObject src = ZNetScene.instance.GetPrefab(prefabName);
                if (src == null)
                {
                    Debug.LogWarning("ValheimRogue: объект для эффекта не найден: " + prefabName);
                    return null;
                }
                if (_holder == null)
                {
                    _holder = new GameObject("Bi0heimFxHolder");
                    _holder.SetActive(false);
                    Object.DontDestroyOnLoad(_holder);
                }
                GameObject c = Object.Instantiate(src, _holder.transform);
                c.name = "Bi0heimFx_" + prefabName;
                for (int pass = 0; pass < 6; pass++)
                {
                    bool blocked = false;
                    foreach (string typeName in removeComponents)
                    {
                        foreach (Component comp in c.GetComponentsInChildren<Component>(true))
                        {
                            if (comp == null) continue;
                            if (comp.GetType().Name != typeName) continue;
                            if (CanRemove(comp))
                                Object.DestroyImmediate(comp);
                            else
                                blocked = true;
                        }
                    }
                    if (!blocked) break;
                }
                foreach (string typeName in removeComponents)
                {
                    foreach (Component comp in c.GetComponentsInChildren<Component>(true))
                    {
                        if (comp != null && comp.GetType().Name == typeName)
                        {
                            Object.DestroyImmediate(c);
                            Debug.LogWarning("ValheimRogue: не удалось очистить копию " + prefabName + ": " + typeName);
                            return null;
                        }
                    }
                }
                // Unparenting with worldPositionStays false keeps the local transform values the
                // copy had under the holder.
                c.transform.SetParent(null, false);
                return c;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("ValheimRogue: не удалось создать эффект " + prefabName + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The inverse filter: it keeps transforms, renderers, mesh filters, animators and particle
        /// systems and removes everything else, for up to eight passes. A component that another
        /// component on the same object requires is skipped in that pass and retried later, after
        /// the requirer may have gone. If any non-visual component remains at the end, the copy is
        /// discarded.
        /// </summary>
        public static GameObject CloneKeepVisual(string prefabName)
        {
            try
            {
                if (ZNetScene.instance == null) return null;
                GameObject src = ZNetScene.instance.GetPrefab(prefabName);
                if (src == null) return null;
                if (_holder == null)
                {
                    _holder = new GameObject("Bi0heimFxHolder");
                    _holder.SetActive(false);
                    Object.DontDestroyOnLoad(_holder);
                }
                GameObject c = Object.Instantiate(src, _holder.transform);
                c.name = "Bi0heimFx_" + prefabName;
                for (int pass = 0; pass < 8; pass++)
                {
                    bool blocked = false;
                    foreach (Component comp in c.GetComponentsInChildren<Component>(true))
                    {
                        if (comp == null || IsVisualType(comp)) continue;
                        if (IsRequiredByOther(comp))
                        {
                            blocked = true;
                            continue;
                        }
                        Object.DestroyImmediate(comp);
                    }
                    if (!blocked) break;
                }
                foreach (Component comp in c.GetComponentsInChildren<Component>(true))
                {
                    if (comp != null && !IsVisualType(comp))
                    {
                        string typeName = comp.GetType().Name;
                        Object.DestroyImmediate(c);
                        Debug.LogWarning("ValheimRogue: не удалось очистить копию " + prefabName + ": " + typeName);
                        return null;
                    }
                }
                c.transform.SetParent(null, false);
                return c;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("ValheimRogue: не удалось создать копию " + prefabName + ": " + e.Message);
                return null;
            }
        }

        private static bool IsVisualType(Component c)
        {
            return c is Transform || c is Renderer || c is MeshFilter || c is Animator ||
                   c.GetType().Name == "ParticleSystem";
        }

        /// <summary>
        /// Looks at the RequireComponent attributes, inherited ones included, of every other
        /// component on the same GameObject. It returns true if any of their three type slots is
        /// satisfied by this component's type.
        /// </summary>
        private static bool IsRequiredByOther(Component c)
        {
            System.Type t = c.GetType();
            Component[] all = c.gameObject.GetComponents<Component>();
            foreach (Component other in all)
            {
                if (other == null || other == c) continue;
                object[] attrs = other.GetType().GetCustomAttributes(typeof(RequireComponent), true);
                foreach (RequireComponent r in attrs)
                {
                    if (r.m_Type0 != null && r.m_Type0.IsAssignableFrom(t)) return true;
                    if (r.m_Type1 != null && r.m_Type1.IsAssignableFrom(t)) return true;
                    if (r.m_Type2 != null && r.m_Type2.IsAssignableFrom(t)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Humanoid, Character, ZNetView, Rigidbody and CapsuleCollider are held back while the
        /// same object still has any of the listed dependents, matched by type name. Every other
        /// type may be removed at once.
        /// </summary>
        private static bool CanRemove(Component c)
        {
            string t = c.GetType().Name;
            if (t == "Humanoid" || t == "Character" || t == "ZNetView" || t == "Rigidbody" || t == "CapsuleCollider")
            {
                foreach (string req in new[] { "CharacterDrop", "MonsterAI", "BaseAI", "CharacterAnimEvent", "ZSyncAnimation", "ZSyncTransform", "ZSFX" })
                {
                    foreach (Component other in c.gameObject.GetComponents<Component>())
                        if (other != null && other.GetType().Name == req) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Calls each updater's Tick with the same player, in this fixed order.
        /// </summary>
        public static void TickAll(Player lp)
        {
            BatFx.Tick(lp);
            BatGlide.Tick(lp);
            EffectStats.Tick(lp);
            RavenFx.Tick(lp);
            Pets.Tick(lp);
            DolphinFx.Tick(lp);
            SharkFx.Tick(lp);
            WhaleFx.Tick(lp);
            SealBreaker.Tick(lp);
        }
    }
}
