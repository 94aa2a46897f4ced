/*
 * Runs the match half of the host: the lobby's mannequin, starting and ending a run, and the
 * commands that spawn enemies, aim, press skills, hand out items, deal damage and print status.
 * ExecuteMatchCommand accepts start and wait at any time, and every other command only once
 * StartMatch has created a Run. Most commands that change the game then advance EngineLoop by one
 * step. EnterLobby must run before StartMatch, because the match takes over the lobby's network
 * user and destroys its mannequin. EndMatch unloads the scene, destroys the run's leftover root
 * objects, clears the choices and opens a fresh lobby. The plug-in's controller, bone sync and HUD
 * are found by type or object name, and their values are read through reflection, so no plug-in
 * type is named in this code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.Networking;
using RoR2.SurvivorMannequins;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using Console = System.Console;
using Object = UnityEngine.Object;

namespace BondrewdExample
{
    /// <summary>The match: the player's body, enemies, aim, skills, time, items, damage and status.</summary>
    public partial class Host
    {
        /// <summary>
        /// Masters created by SpawnEnemy, in spawn order. Entries stay after their body dies, so
        /// status can report them as dead. The list is cleared on stage advance and by EndMatch.
        /// </summary>
        private readonly List<CharacterMaster> _enemies = new List<CharacterMaster>();
        /// <summary>
        /// Created on the first spawn and inactive, so the enemy prefabs kept under it never wake
        /// as live bodies. It survives scene loads, and EndMatch leaves it in place because it
        /// carries none of the components EndMatch looks for.
        /// </summary>
        private GameObject _enemyHolder;
        /// <summary>
        /// Set only by the ally command. Before an ally has joined it is null.
        /// </summary>
        private NetworkClient _allyClient;

        private HUD _hud;
        /// <summary>
        /// Created by EnterLobby; StartMatch hands this same user to the run as the player.
        /// </summary>
        private NetworkUser _lobbyUser;
        /// <summary>
        /// Destroyed by StartMatch. Unity's overloaded null check then treats it as null, so
        /// EnterLobby does not destroy it a second time.
        /// </summary>
        private SurvivorMannequinSlotController _mannequin;

        public Run Run { get; private set; }
        public CharacterMaster Player { get; private set; }
        public CharacterBody PlayerBody => Player?.GetBody();
        /// <summary>
        /// The first player whose master is not the host's player. With more than two players only
        /// that first one is used, and with no second player it is null.
        /// </summary>
        public CharacterMaster Ally => PlayerCharacterMasterController.instances.FirstOrDefault(p => p.master != Player)?.master;

        private bool ExecuteMatchCommand(string[] words)
        {
            if (words[0] == "start")
            {
                StartMatch();
                return true;
            }
            if (words[0] == "wait")
            {
                // Runs the engine for the given number of seconds, parsed with invariant culture.
                EngineLoop.Run(ParseFloat(words[1]));
                return true;
            }
            if (Run == null)
            {
                Console.WriteLine("no match: type start");
                return true;
            }
            switch (words[0])
            {
                case "spawn":
                    // spawn name x y z [boss]: the boss flag is the sixth word.
                    SpawnEnemy(words[1], ParseVector(words, 2), words.Length > 5 && words[5] == "boss");
                    return true;
                case "aim":
                    Vector3 point = ParseVector(words, 1);
                    CharacterBody aimer = words.Length > 4 && words[4] == "ally" ? Ally?.GetBody() : PlayerBody;
                    if (aimer == null)
                        Console.WriteLine("no body to aim");
                    else
                        aimer.inputBank.aimDirection = point - aimer.inputBank.aimOrigin;
                    // Spawn, aim and status return without the closing EngineLoop.Step below.
                    return true;
                case "press":
                    // The ally presses on its own client, where its skill states run with authority.
                    bool byAlly = words.Length > 2 && words[2] == "ally";
                    CharacterBody presser = byAlly ? Ally?.GetBody() : PlayerBody;
                    // The skill is null when the presser has no body or the slot name is unknown.
                    GenericSkill skill = presser != null ? SkillOf(presser.gameObject, words[1]) : null;
                    bool pressed = false;
                    // The player presses on the host's first client. The flag is set inside the
                    // callback, so it reflects ExecuteIfReady as it ran on that client.
                    NetworkManagerSystem.RunOnClient(byAlly ? _allyClient : NetworkClient.allClients[0], () => pressed = skill != null && skill.ExecuteIfReady());
                    // "not ready" also covers a missing body or an unknown slot.
                    Console.WriteLine(pressed ? $"{words[1]}: {Language.GetString(skill.skillDef.skillNameToken)}" : $"{words[1]}: not ready");
                    break;
                case "give":
                    ItemIndex item = ItemCatalog.FindItemIndex(words[1]);
                    if (item == ItemIndex.None)
                        Console.WriteLine("unknown item: " + words[1]);
                    else
                        Player.inventory.GiveItem(item, words.Length > 2 ? int.Parse(words[2]) : 1);
                    break;
                case "hurt":
                    HurtPlayer(ParseFloat(words[1]), words.Length > 2 && words[2] == "ally");
                    break;
                case "drop":
                    ItemIndex dropped = ItemCatalog.FindItemIndex(words[1]);
                    if (dropped == ItemIndex.None)
                    {
                        Console.WriteLine("unknown item: " + words[1]);
                        break;
                    }
                    GenericPickupController pickup = GenericPickupController.CreatePickup(PickupCatalog.FindPickupIndex(dropped), ParseVector(words, 2));
                    // The pickup is named after the item so that Ping can find it by that exact
                    // name.
                    pickup.name = words[1];
                    Console.WriteLine($"{words[1]} dropped at {pickup.transform.position}");
                    break;
                case "ping":
                    Ping(words[1]);
                    break;
                case "ally":
                    _allyClient = NetworkManagerSystem.AddClient();
                    // The ally gets its own client and the same survivor prefab, and NewUser gives
                    // it the lobby choices as they stand at the moment it joins.
                    CharacterMaster ally = Run.AddPlayer(NewUser("Ally", _allyClient), Survivor.bodyPrefab);
                    Console.WriteLine($"Ally joined: {ally.GetBody()?.GetDisplayName()} at {ally.GetBody()?.footPosition}");
                    break;
                case "teleporter":
                    // Needs a teleporter in the current stage; TeleporterInteraction.instance is
                    // used without a null check.
                    TeleporterInteraction.instance.BeginCharging();
                    break;
                case "stage":
                    Run.AdvanceStage();
                    // The list is emptied so that ping, hurt and status stop seeing the previous
                    // stage's masters.
                    _enemies.Clear();
                    break;
                case "status":
                    ShowStatus();
                    return true;
                default:
                    return false;
            }
            // The game goes on for one step, so what the command set off is seen before the next.
            EngineLoop.Step();
            return true;
        }

        private void StartMatch()
        {
            // Only one run at a time; a second start just prints a notice.
            if (Run != null)
            {
                Console.WriteLine("a match is already running");
                return;
            }
            // A RoR2.Console is created only when none exists yet.
            if (RoR2.Console.instance == null)
                new GameObject("Console").AddComponent<RoR2.Console>();
            // The lobby mannequin is destroyed immediately so that it is gone before the run
            // spawns the player's body.
            Object.DestroyImmediate(_mannequin.gameObject);
            NetworkUser user = _lobbyUser;
            // The latest select and skin choices are written to the user before AddPlayer builds
            // the body from them.
            user.networkLoadout.SetLoadout(CurrentLoadout());
            Run = new GameObject("Run").AddComponent<Run>();
            Player = Run.AddPlayer(user, Survivor.bodyPrefab);
            _hud = new GameObject("HUD").AddComponent<HUD>();
            // ShowHud later looks under this panel for the plug-in's BondrewdHudContainer. The
            // panel is parented with worldPositionStays false, so it keeps its local layout.
            _hud.mainUIPanel = new GameObject("MainUIPanel", typeof(RectTransform));
            _hud.mainUIPanel.transform.SetParent(_hud.transform, false);
            _hud.targetMaster = Player;
            // The HUD outlives stage loads, so EndMatch destroys it explicitly through its HUD
            // component check.
            Object.DontDestroyOnLoad(_hud.gameObject);
            // The stage begins after the player is added, so PlayerBody exists for the message
            // below.
            Run.BeginStage();
            Console.WriteLine($"Match started: {PlayerBody.GetDisplayName()} at {PlayerBody.footPosition}");
        }

        /// <summary>Ends the match: the scene goes, and with it the run, its players and their masters.</summary>
        public void EndMatch()
        {
            // The scene is unloaded first. The roots left afterwards are objects kept with
            // DontDestroyOnLoad, and of those only the ones carrying a Run, HUD, CharacterMaster
            // or NetworkUser are destroyed.
            EngineLoop.UnloadScene();
            foreach (GameObject root in EngineLoop.RootObjects())
            {
                if (root.GetComponent<Run>() != null || root.GetComponent<HUD>() != null || root.GetComponent<CharacterMaster>() != null || root.GetComponent<NetworkUser>() != null)
                    Object.DestroyImmediate(root);
            }
            Run = null;
            Player = null;
            _enemies.Clear();
            // The lobby choices are reset so that the next lobby starts from default variants and
            // skin 0.
            _loadout.Clear();
            _skin = 0;
            EnterLobby();
        }

        /// <summary>Character select: the host's session, its player and the survivor's mannequin.</summary>
        private void EnterLobby()
        {
            if (_mannequin != null)
                Object.DestroyImmediate(_mannequin.gameObject);
            // A host session is started on every lobby entry, including after EndMatch.
            NetworkManagerSystem.StartHost();
            // The lobby user sits on the host's first client, the same client the player's presses
            // run on.
            _lobbyUser = NewUser("Player", NetworkClient.allClients[0]);
            _mannequin = new GameObject("SurvivorMannequinSlot").AddComponent<SurvivorMannequinSlotController>();
            _mannequin.networkUser = _lobbyUser;
            _mannequin.currentSurvivorDef = Survivor;
            // A quarter second lets the mannequin build its display before anything reads it.
            EngineLoop.Run(0.25f);
        }

        /// <summary>The mannequin takes the new loadout; its display reacts on its next poll.</summary>
        private void ShowMannequin()
        {
            // Loadout changes made during a match do not reach the mannequin, which StartMatch has
            // already destroyed.
            if (Run != null)
                return;
            _lobbyUser.networkLoadout.SetLoadout(CurrentLoadout());
            // The quarter second gives the mannequin time to poll the new loadout before its model
            // is printed.
            EngineLoop.Run(0.25f);
            ShowModel("display", _mannequin.gameObject);
        }

        /// <summary>The custom model's pose, a few bone rotations, the horns and the Blessed light.</summary>
        private static void ShowModel(string label, GameObject root)
        {
            // The bone sync is found by type name among all children, including inactive ones;
            // without it nothing is printed.
            Component sync = root.GetComponentsInChildren<Component>(true).FirstOrDefault(c => c.GetType().Name == "BondrewdBoneSync");
            if (sync == null)
                return;
            Transform[] bones = sync.GetComponentsInChildren<Transform>(true);
            // Prints a bone's local Euler angles, or only its name when no bone has that name.
            string Bone(string name) => $"{name} {bones.FirstOrDefault(b => b.name == name)?.localEulerAngles}";
            // The horns are the first bone whose name ends in Horns; a missing or inactive object
            // prints as hidden.
            GameObject horns = bones.FirstOrDefault(b => b.name.EndsWith("Horns"))?.gameObject;
            Light light = sync.GetComponentsInChildren<Light>(true).FirstOrDefault(l => l.name == "BlessedAuraLight");
            ModelSkinController skins = root.GetComponentInChildren<ModelSkinController>(true);
            SkinnedMeshRenderer top = sync.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault();
            // The pose name is printed only when HasActivePose reads true.
            Console.WriteLine($"  {label}: pose {((bool)Read(sync, "HasActivePose") ? Read(sync, "ActiveDisplayPose") : "none")}, {Bone("Head")}, {Bone("UpperArm.R")}, {Bone("LowerArm.R")}");
            Console.WriteLine($"  {label}: skin {skins?.currentSkinIndex}, {top?.name} material {top?.sharedMaterial?.name} {top?.sharedMaterial?.color}, horns {(horns != null && horns.activeSelf ? "shown" : "hidden")}" +
                (light != null ? $", Blessed light {(light.enabled ? $"on {light.intensity:F2}" : "off")}" : ""));
        }

        /// <summary>A connected player with the loadout chosen at character select.</summary>
        private NetworkUser NewUser(string userName, NetworkClient client)
        {
            var userObject = new GameObject("NetworkUser " + userName);
            // The user outlives stage loads, so EndMatch finds and destroys it by its NetworkUser
            // component.
            Object.DontDestroyOnLoad(userObject);
            // The client's connection is made the authority owner, which ties this user to that
            // client.
            userObject.AddComponent<NetworkIdentity>().clientAuthorityOwner = client.connection;
            NetworkUser user = userObject.AddComponent<NetworkUser>();
            user.userName = userName;
            // The loadout is copied at creation, so later select or skin changes do not reach an
            // ally who has already joined.
            user.networkLoadout.SetLoadout(CurrentLoadout());
            return user;
        }

        private Loadout CurrentLoadout()
        {
            var loadout = new Loadout();
            GameObject body = Survivor.bodyPrefab;
            BodyIndex bodyIndex = BodyCatalog.FindBodyIndex(body);
            GenericSkill[] skills = body.GetComponents<GenericSkill>();
            // Each stored choice needs the slot's position among all GenericSkill components on
            // the prefab. For example, a utility skill that is the third component is written as
            // slot 2 with the chosen variant.
            foreach (var choice in _loadout)
                loadout.bodyLoadoutManager.SetSkillVariant(bodyIndex, Array.IndexOf(skills, SkillOf(body, choice.Key)), (uint)choice.Value);
            // The skin index is always written, and it stays 0 unless a skin was picked.
            loadout.bodyLoadoutManager.SetSkinIndex(bodyIndex, (uint)_skin);
            return loadout;
        }

        private void SpawnEnemy(string enemyName, Vector3 position, bool boss)
        {
            // A fresh master object is created for each enemy, with an Inventory added before its
            // CharacterMaster.
            var masterObject = new GameObject(enemyName + "Master");
            masterObject.AddComponent<Inventory>();
            CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Monster;
            // EnemyPrefab makes a new prefab on every call, so spawning the same name twice leaves
            // two prefabs under the holder.
            master.bodyPrefab = EnemyPrefab(enemyName, boss);
            CharacterBody body = master.SpawnBody(position, Quaternion.identity);
            _enemies.Add(master);
            Console.WriteLine($"{enemyName} spawned at {position}{(boss ? " (boss)" : "")}: {body.healthComponent.health:F0} hp");
        }

        /// <summary>A plain monster body: stats, health, team, motor and one hurt box.</summary>
        private GameObject EnemyPrefab(string enemyName, bool boss)
        {
            if (_enemyHolder == null)
            {
                _enemyHolder = new GameObject("EnemyPrefabs");
                _enemyHolder.SetActive(false);
                Object.DontDestroyOnLoad(_enemyHolder);
            }
            var prefab = new GameObject(enemyName + "Body");
            prefab.transform.SetParent(_enemyHolder.transform, false);
            prefab.AddComponent<NetworkIdentity>();
            CharacterBody body = prefab.AddComponent<CharacterBody>();
            body.baseNameToken = enemyName;
            // A boss has 2000 base health and 20 armor, and any other enemy has 300 health and no
            // armor; damage and move speed are the same for both.
            body.baseMaxHealth = boss ? 2000f : 300f;
            body.baseDamage = 12f;
            body.baseMoveSpeed = 7f;
            body.baseArmor = boss ? 20f : 0f;
            body.isBoss = boss;
            prefab.AddComponent<HealthComponent>();
            prefab.AddComponent<TeamComponent>();
            prefab.AddComponent<CharacterMotor>();
            prefab.AddComponent<InputBankTest>();
            // A single sphere of radius 1 on the precise-entity layer, one unit above the body's
            // origin, acts as the hit target.
            var hurtBox = new GameObject("HurtBox") { layer = LayerIndex.entityPrecise.intVal };
            hurtBox.transform.SetParent(prefab.transform, false);
            hurtBox.transform.localPosition = Vector3.up;
            hurtBox.AddComponent<SphereCollider>().radius = 1f;
            hurtBox.AddComponent<HurtBox>();
            return prefab;
        }

        /// <summary>Pings an enemy by name, else a pickup by its item's name.</summary>
        private void Ping(string targetName)
        {
            // Live enemy bodies are matched first, by a name that starts with the typed text;
            // pickups are matched after them by exact name, the name set by drop.
            GameObject target = _enemies.Select(m => m.GetBodyObject()).FirstOrDefault(b => b != null && b.name.StartsWith(targetName))
                ?? InstanceTracker.GetInstancesList<GenericPickupController>().FirstOrDefault(p => p.name == targetName)?.gameObject;
            if (target == null)
            {
                Console.WriteLine("nothing to ping: " + targetName);
                return;
            }
            // The ping goes through the player's master's PingerController and points at the
            // target's NetworkIdentity.
            Player.GetComponent<PingerController>().SetCurrentPing(new PingerController.PingInfo
            {
                active = true,
                targetNetworkIdentity = target.GetComponent<NetworkIdentity>()
            });
        }

        private void HurtPlayer(float amount, bool ally)
        {
            // The first enemy with a live body is credited as the attacker; with none alive, the
            // hit has no attacker.
            CharacterBody attacker = _enemies.Select(m => m.GetBody()).FirstOrDefault(b => b != null);
            CharacterMaster victimMaster = ally ? Ally : Player;
            CharacterBody victim = victimMaster?.GetBody();
            if (victim == null)
            {
                Console.WriteLine("the player has no body");
                return;
            }
            var damageInfo = new DamageInfo
            {
                attacker = attacker?.gameObject,
                inflictor = attacker?.gameObject,
                damage = amount,
                procCoefficient = 1f
            };
            victim.healthComponent.TakeDamage(damageInfo);
            // The body is read again after the hit, and if the master no longer has one, the
            // victim is reported as dead.
            CharacterBody after = victimMaster.GetBody();
            Console.WriteLine(after != null
                ? $"{after.GetDisplayName()} took a hit of {amount:F0}: {after.healthComponent.health:F0}/{after.healthComponent.fullHealth:F0} hp"
                : $"{victim.GetDisplayName()} died");
        }

        private void ShowStatus()
        {
            CharacterBody body = PlayerBody;
            if (body == null)
            {
                // Without a body, the player's own master decides whether it is dead and out of
                // lives or has simply not spawned.
                Console.WriteLine(Player.IsDeadAndOutOfLivesServer() ? "player: dead" : "player: no body");
                return;
            }
            Console.WriteLine($"player: {Describe(body)}");
            Console.WriteLine($"  stats: damage {body.damage:F1}, attack speed {body.attackSpeed:F2}, move speed {body.moveSpeed:F2}, armor {body.armor:F0}, crit {body.crit:F0}%, regen {body.regen:F1}");
            foreach (string slot in SlotNames)
            {
                GenericSkill skill = SkillOf(body.gameObject, slot);
                // Slots with no skill or no skill definition are skipped.
                if (skill?.skillDef != null)
                    Console.WriteLine($"  {slot}: {Language.GetString(skill.skillDef.skillNameToken)} {skill.stock}/{skill.maxStock}");
            }
            ShowController(body);
            ShowHud();
            ShowModel("model", body.gameObject);
            // Umbra hands are found among all live bodies by their base name token, whoever owns
            // them.
            foreach (CharacterBody umbra in CharacterBody.readOnlyInstancesList.Where(b => b.baseNameToken == "BONDREWD_UMBRA_NAME"))
                Console.WriteLine($"  umbra hand: {Describe(umbra)}");
            // Every player other than the host's player is listed, with its controller values when
            // it has a body.
            foreach (PlayerCharacterMasterController other in PlayerCharacterMasterController.instances.Where(p => p.master != Player))
            {
                Console.WriteLine($"ally: {(other.master.GetBody() != null ? Describe(other.master.GetBody()) : "dead")}");
                ShowController(other.master.GetBody());
            }
            foreach (CharacterMaster enemy in _enemies)
            {
                CharacterBody enemyBody = enemy.GetBody();
                Console.WriteLine(enemyBody != null ? $"enemy {enemy.name.Replace("Master", "")}: {Describe(enemyBody)}" : $"enemy {enemy.name.Replace("Master", "")}: dead");
                if (enemyBody != null)
                    Console.WriteLine($"  stats: damage {enemyBody.damage:F2}, attack speed {enemyBody.attackSpeed:F2}, move speed {enemyBody.moveSpeed:F2}");
            }
        }

        /// <summary>A Bondrewd's Abyssal Charge, Blessed Form, Umbra Hands and save cooldown.</summary>
        private static void ShowController(CharacterBody body)
        {
            // The controller is found by type name, and its values are read by reflection; a body
            // without it, or a null body, prints nothing.
            Component controller = body?.GetComponents<Component>().FirstOrDefault(c => c.GetType().Name == "BondrewdController");
            if (controller != null)
            {
                Console.WriteLine($"  charge: {Read(controller, "AbyssCharge"):F1}, Blessed Form: {((bool)Read(controller, "IsOverdrive") ? $"on, {Read(controller, "OverdriveTimer"):F1}s left" : "off")}, Umbra Hands: {Read(controller, "ActiveUmbraCount")}, save cooldown: {Read(controller, "CartridgeSaveCooldown"):F1}s");
            }
        }

        /// <summary>The HUD as the player sees it: each gauge's text and how full it is.</summary>
        private void ShowHud()
        {
            // The container is looked up by name directly under the main panel and counts as
            // hidden when it is absent or inactive in the hierarchy.
            Transform container = _hud.mainUIPanel.transform.Find("BondrewdHudContainer");
            if (container == null || !container.gameObject.activeInHierarchy)
            {
                Console.WriteLine("  hud: hidden");
                return;
            }
            var rect = (RectTransform)container;
            Console.WriteLine($"  hud: scale {rect.localScale.x:F2}, position {rect.anchoredPosition}");
            // Each active direct child is one gauge row with a label, a fill bar and an optional
            // save-threshold notch.
            foreach (Transform row in container)
            {
                if (!row.gameObject.activeSelf)
                    continue;
                // The fill's right anchor gives how full the gauge is, so 0.50 means half full.
                var fill = (RectTransform)row.Find("FillBack/Fill");
                var notch = (RectTransform)row.Find("FillBack/CartridgeThresholdNotch");
                // The notch's left anchor gives where the save threshold sits along the bar, and
                // it is printed only while the notch is active.
                string mark = notch != null && notch.gameObject.activeSelf ? $", save mark at {notch.anchorMin.x:F2}" : "";
                Console.WriteLine($"    {row.GetComponentInChildren<TextMeshProUGUI>().text} (fill {fill.anchorMax.x:F2}{mark})");
            }
        }

        private static string Describe(CharacterBody body)
        {
            HealthComponent health = body.healthComponent;
            var counted = new List<string>();
            // Buff indexes are walked from 0 until GetBuffDef returns no BuffDef, and only buffs
            // with a nonzero count are listed.
            for (int i = 0; BuffCatalog.GetBuffDef((BuffIndex)i) is BuffDef buff; i++)
            {
                if (body.GetBuffCount(buff) > 0)
                    counted.Add($"{buff.name} x{body.GetBuffCount(buff)}");
            }
            string buffs = string.Join(", ", counted);
            Inventory inventory = body.inventory;
            // Item indexes 0 to 999 are scanned, stopping at the first that has no ItemDef, so at
            // most the first 1000 items can be listed.
            string items = inventory == null ? "" : string.Join(", ", Enumerable.Range(0, 1000).Select(i => ItemCatalog.GetItemDef((ItemIndex)i))
                .TakeWhile(d => d != null).Where(d => inventory.GetItemCount(d.itemIndex) > 0)
                .Select(d => $"{d.name} x{inventory.GetItemCount(d.itemIndex)}"));
            return $"{health.health:F0}/{health.fullHealth:F0} hp at {body.footPosition}" + (body.isStunned ? ", stunned" : "") + (buffs.Length > 0 ? $", buffs: {buffs}" : "") + (items.Length > 0 ? $", items: {items}" : "");
        }

        private static object Read(object target, string property)
        {
            // Public and non-public instance properties are both found; a missing property gives
            // null.
            return target.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(target);
        }

        /// <summary>
        /// Invariant culture makes "0.5" parse whatever the locale, while "0,5" throws and is
        /// reported as bad arguments.
        /// </summary>
        private static float ParseFloat(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static Vector3 ParseVector(string[] words, int first)
        {
            // Takes three consecutive words starting at first; fewer words throw IndexOutOfRange,
            // which Execute reports as bad arguments.
            return new Vector3(ParseFloat(words[first]), ParseFloat(words[first + 1]), ParseFloat(words[first + 2]));
        }
    }
}
