/*
 * Registers every piece of player-facing text for the mode under a TORVONEX_ key, in English and
 * Russian, through one Loc.Add call per key. Each call passes the key, then the English text, then
 * the Russian text. Many texts carry indexed placeholders such as {0} and {1}, plus a literal $ in
 * front of money values. Both languages of a key use the same indices, even where the word order
 * differs, so a caller's argument order fits both languages. The numbers written into descriptions
 * are display text only: nothing here ties them to the values the game applies.
 */
using RoR2;

namespace TorvoNex
{
    /// <summary>
    /// Holds no state. Its only member writes every key in a single pass.
    /// </summary>
    internal static class Strings
    {
        /// <summary>
        /// Adds all keys in one straight run, with no branches and no checks on the arguments. Text
        /// looked up by one of these keys before this method has run cannot come from here. The
        /// section comments group keys by the screen they serve, but the key names alone decide the
        /// lookup, so the order of the calls has no effect.
        /// </summary>
        internal static void Register()
        {
            // Each call has the same shape: key first, then English, then Russian. The mode name
            // here is the same text as TORVONEX_RULES_HEADER further down, but the two are
            // separate keys, so either can be reworded alone.
            Loc.Add("TORVONEX_GAMEMODE_NAME", "TorvoNex",
                "Верховное командование");
            Loc.Add("TORVONEX_GAMEMODE_DESC",
                "Command an army of survivors from above. Buy new heroes with gold dropped by enemies.",
                "Командуйте армией выживших сверху. Покупайте новых героев за золото, выпадающее из врагов.");

            // ---- help sheet (F1) ------------------------------------------
            Loc.Add("TORVONEX_HELP_TITLE", "TorvoNex - hotkeys",
                "Верховное командование - горячие клавиши");
            // The texts show two kinds of help-sheet key: KEY_ entries name an input, such as
            // Screen edge, and HELP_ entries name the action it performs. A new hotkey row
            // therefore needs both kinds.
            Loc.Add("TORVONEX_KEY_EDGE", "Screen edge", "Край экрана");
            Loc.Add("TORVONEX_KEY_WHEEL", "Mouse wheel", "Колесо мыши");
            Loc.Add("TORVONEX_KEY_MMB", "Middle mouse", "Средняя кнопка");
            Loc.Add("TORVONEX_KEY_MINIMAP", "Minimap click", "Клик по мини-карте");
            Loc.Add("TORVONEX_HELP_PAN", "Move the camera", "Двигать камеру");
            // TORVONEX_HELP_EDGE holds the same text as TORVONEX_HELP_PAN in both languages. They
            // remain separate keys, so changing one leaves the other untouched.
            Loc.Add("TORVONEX_HELP_EDGE", "Move the camera", "Двигать камеру");
            Loc.Add("TORVONEX_HELP_ZOOM", "Zoom towards the point under the cursor", "Зум к точке под курсором");
            Loc.Add("TORVONEX_HELP_ROTATE", "Rotate the camera", "Повернуть камеру");
            Loc.Add("TORVONEX_HELP_TILT", "Tilt the camera (flatter / from above)", "Наклонить камеру (ниже / сверху)");
            // These two input labels read as the inputs for the rotate and tilt actions above
            // them: sideways movement rotates, and up or down movement tilts.
            Loc.Add("TORVONEX_KEY_MMB_SIDE", "MMB sideways", "СКМ вбок");
            Loc.Add("TORVONEX_KEY_MMB_VERT", "MMB up / down", "СКМ вверх-вниз");
            Loc.Add("TORVONEX_KEY_RMB_OBJECT", "Right click a chest", "ПКМ по сундуку");
            Loc.Add("TORVONEX_HELP_LOOT", "The nearest hero goes to open it (Shift: a route)",
                "Ближайший герой идёт открыть (Shift — маршрут)");
            // Pressing twice switches to following the army. TORVONEX_CAMERA_FOLLOW describes that
            // state and tells the player that moving the camera ends it.
            Loc.Add("TORVONEX_HELP_FOCUS", "Fly to the army (twice: follow it)",
                "К армии (дважды — следить за ней)");
            Loc.Add("TORVONEX_HELP_RESETCAM", "Reset the view, down onto the ground here",
                "Сбросить вид, опуститься на землю здесь");
            Loc.Add("TORVONEX_CAMERA_FOLLOW", "The camera follows the heroes (move it to let go)",
                "Камера следит за героями (сдвиньте её, чтобы отпустить)");
            Loc.Add("TORVONEX_HELP_MINIMAP", "Fly the camera there", "Перелёт камеры в эту точку");
            Loc.Add("TORVONEX_HELP_HELP", "This sheet", "Эта шпаргалка");
            Loc.Add("TORVONEX_HELP_PAUSE", "Pause menu", "Меню паузы");
            Loc.Add("TORVONEX_KEY_LMB", "Left click / drag", "ЛКМ / рамка");
            Loc.Add("TORVONEX_KEY_DOUBLE", "Double click", "Двойной клик");
            Loc.Add("TORVONEX_HELP_SELECT", "Select a hero / box select", "Выбрать героя / выделить рамкой");
            Loc.Add("TORVONEX_HELP_SELECT_ADD", "Add / remove from selection", "Добавить / убрать из выделения");
            Loc.Add("TORVONEX_HELP_SELECT_TYPE", "Select all of the same kind", "Выбрать всех такого же типа");
            Loc.Add("TORVONEX_HELP_SELECT_ALL", "Select all heroes", "Выбрать всех героев");
            Loc.Add("TORVONEX_HELP_GROUP_SET", "Set a control group", "Назначить группу");
            Loc.Add("TORVONEX_HELP_GROUP_RECALL", "Select group (twice: camera)", "Вызвать группу (дважды: камера)");
            Loc.Add("TORVONEX_HELP_CYCLE", "Next hero (Shift: previous)", "Следующий герой (Shift: предыдущий)");
            // One placeholder for the level number. For example, 5 gives "Lv 5" in English and
            // "Ур. 5" in Russian.
            Loc.Add("TORVONEX_LEVEL_SHORT", "Lv {0}", "Ур. {0}");
            Loc.Add("TORVONEX_KEY_RMB", "Right click", "ПКМ");
            Loc.Add("TORVONEX_HELP_RMB", "Move / attack / follow / use", "Идти / атаковать / следовать / использовать");
            Loc.Add("TORVONEX_HELP_QUEUE", "Queue the order", "Добавить приказ в очередь");
            Loc.Add("TORVONEX_HELP_ATTACKMOVE", "Attack-move to a point", "Идти в точку, сражаясь");
            Loc.Add("TORVONEX_HELP_FOCUSFIRE", "Focus fire on the enemy under the cursor", "Фокус на враге под курсором");
            Loc.Add("TORVONEX_HELP_STOPHOLD", "Stop / hold position", "Стоп / держать позицию");
            Loc.Add("TORVONEX_HELP_RETREAT", "Retreat / patrol / rally point", "Отступить / патруль / точка сбора");
            Loc.Add("TORVONEX_HELP_CAST", "Use secondary / utility / special / equipment",
                "Умения: второе / рывок / особое / снаряжение");
            Loc.Add("TORVONEX_HELP_AUTO", "Switch a skill's auto-use", "Вкл/выкл автоприменение умения");
            Loc.Add("TORVONEX_HELP_STANCE", "Stance: aggressive / defensive / passive",
                "Стойка: агрессивная / защитная / пассивная");
            Loc.Add("TORVONEX_HELP_FORMATION", "Formation: blob / line / column",
                "Построение: кучка / линия / колонна");

            // ---- command cursor and its feedback --------------------------
            Loc.Add("TORVONEX_HINT_ATTACKMOVE", "Attack-move: left click a point (right click cancels)",
                "Атака-движение: ЛКМ по точке (ПКМ — отмена)");
            // The hint texts name the mouse button for the next step of a pending command. The
            // attack-move hint also names right click as cancel, while the focus, patrol, rally
            // and skill hints do not.
            Loc.Add("TORVONEX_HINT_FOCUS", "Focus fire: left click an enemy",
                "Фокус: ЛКМ по врагу");
            Loc.Add("TORVONEX_HINT_PATROL", "Patrol: left click the far point",
                "Патруль: ЛКМ по дальней точке");
            Loc.Add("TORVONEX_HINT_RALLY", "Rally point: left click", "Точка сбора: ЛКМ");
            Loc.Add("TORVONEX_HINT_CAST", "Skill: left click a target or ground",
                "Умение: ЛКМ по цели или земле");
            Loc.Add("TORVONEX_RALLY_SET", "Rally point set", "Точка сбора задана");
            Loc.Add("TORVONEX_FORMATION_BLOB", "blob", "кучка");
            Loc.Add("TORVONEX_FORMATION_LINE", "line", "линия");
            Loc.Add("TORVONEX_FORMATION_COLUMN", "column", "колонна");
            // One placeholder takes a formation name. The three formation words above are written
            // in lowercase, so they fit after the colon, as in "Formation: line".
            Loc.Add("TORVONEX_FORMATION_SET", "Formation: {0}", "Построение: {0}");
            Loc.Add("TORVONEX_STANCE_AGGRESSIVE", "aggressive", "агрессивная");
            Loc.Add("TORVONEX_STANCE_DEFENSIVE", "defensive", "защитная");
            Loc.Add("TORVONEX_STANCE_PASSIVE", "passive", "пассивная");
            // Works like the formation line. The lowercase stance words fill {0}, giving for
            // example "Stance: defensive".
            Loc.Add("TORVONEX_STANCE_SET", "Stance: {0}", "Стойка: {0}");
            // The ON and OFF texts differ only in that word, and {0} holds a skill slot name. The
            // lowercase slot words below fit it, as in "Auto-use ON: secondary".
            Loc.Add("TORVONEX_AUTO_ON", "Auto-use ON: {0}", "Автоприменение ВКЛ: {0}");
            Loc.Add("TORVONEX_AUTO_OFF", "Auto-use OFF: {0}", "Автоприменение ВЫКЛ: {0}");
            Loc.Add("TORVONEX_SLOT_PRIMARY", "primary", "основное");
            Loc.Add("TORVONEX_SLOT_SECONDARY", "secondary", "вторичное");
            Loc.Add("TORVONEX_SLOT_UTILITY", "utility", "рывок");
            Loc.Add("TORVONEX_SLOT_SPECIAL", "special", "особое");
            Loc.Add("TORVONEX_SLOT_EQUIPMENT", "equipment", "экипировка");

            // ---- recruit shop (the Barracks object) -----------------------
            Loc.Add("TORVONEX_HELP_BARRACKS", "Barracks: recruit heroes, buy army upgrades",
                "Казарма: найм героев и улучшения армии");
            Loc.Add("TORVONEX_BARRACKS_NAME", "Barracks", "Казарма");
            // The placeholders are not in reading order: {2} is the colour of the hero price and
            // appears first in the format, {0} is the price and {1} is the purse. For example,
            // arguments (25, 40, "#FF6060") give "next hero <color=#FF6060>$25</color>    purse
            // <color=#FFFCC4>$40</color>". The purse colour is fixed in the text itself.
            Loc.Add("TORVONEX_BARRACKS_NOTE",
                "next hero <color={2}>${0}</color>    purse <color=#FFFCC4>${1}</color>",
                "следующий герой <color={2}>${0}</color>    казна <color=#FFFCC4>${1}</color>");
            Loc.Add("TORVONEX_BARRACKS_HINT", "Click a survivor to recruit them. Esc closes the window.",
                "Нажмите на выжившего, чтобы нанять. Esc закрывает окно.");
            Loc.Add("TORVONEX_BARRACKS_OWNED", "In the army", "В армии");
            // Uses the same wording as TORVONEX_PURSE_FULL, but is a separate key.
            // TORVONEX_RECRUIT_FULL below has a capitalised wording of its own.
            Loc.Add("TORVONEX_BARRACKS_FULL", "army full", "армия полна");
            Loc.Add("TORVONEX_RECRUIT_LOCKED", "Locked", "Закрыт");
            Loc.Add("TORVONEX_RECRUIT_NOTALLOWED", "Unavailable", "Недоступен");
            Loc.Add("TORVONEX_RECRUIT_OWNED", "In the army", "Уже в армии");
            Loc.Add("TORVONEX_RECRUIT_FULL", "Army is full", "Армия заполнена");
            // The dollar sign is literal text in front of {0}. An argument of 25 gives "Not enough
            // gold: $25". TORVONEX_LOOT_NEEDGOLD has the same English text under its own key.
            Loc.Add("TORVONEX_RECRUIT_NEEDGOLD", "Not enough gold: ${0}", "Не хватает золота: ${0}");
            Loc.Add("TORVONEX_RECRUITED", "Recruited: {0}", "Нанят: {0}");

            // ---- army upgrades --------------------------------------------
            Loc.Add("TORVONEX_UPGRADE_0_NAME", "Weapons", "Оружие");
            // Upgrade keys are numbered 0 to 3, each with a _NAME and a _DESC. Only those four
            // indices are registered here, so a key built from any other index has no text from
            // this method.
            Loc.Add("TORVONEX_UPGRADE_0_DESC", "+10% damage for every hero per level.",
                "+10% урона каждому герою за уровень.");
            Loc.Add("TORVONEX_UPGRADE_1_NAME", "Armor", "Броня");
            // Under the armor formula used by the game, damage taken is multiplied by
            // 100/(100+armor). With 8 armor that gives 100/108, about 0.926, which is the "about
            // 7% less" shown here.
            Loc.Add("TORVONEX_UPGRADE_1_DESC", "+8 armor for every hero per level (about 7% less damage taken).",
                "+8 брони каждому герою за уровень (около 7% меньше урона).");
            Loc.Add("TORVONEX_UPGRADE_2_NAME", "Field medicine", "Полевая медицина");
            // English uses a decimal point (0.6) and Russian a decimal comma (0,6). These are
            // plain text, not formatted numbers.
            Loc.Add("TORVONEX_UPGRADE_2_DESC",
                "+0.6 health regeneration per second per level, growing with the hero's level.",
                "+0,6 здоровья в секунду за уровень, растёт с уровнем героя.");
            Loc.Add("TORVONEX_UPGRADE_3_NAME", "Logistics", "Логистика");
            Loc.Add("TORVONEX_UPGRADE_3_DESC", "+8% movement speed for every hero per level.",
                "+8% скорости бега каждому герою за уровень.");
            Loc.Add("TORVONEX_UPGRADE_HEADER", "Army upgrades: every hero, recruits too",
                "Улучшения армии: для всех героев, и новых тоже");
            // {0} is the current level and {1} the maximum, so (2, 5) gives "level 2/5".
            Loc.Add("TORVONEX_UPGRADE_LEVEL", "level {0}/{1}", "ур. {0}/{1}");
            Loc.Add("TORVONEX_UPGRADE_MAXSHORT", "MAX", "МАКС.");
            // Only the number goes through {0}. The unit letter is fixed per language: "m" in
            // English and "м" in Russian.
            Loc.Add("TORVONEX_DISTANCE", "{0} m", "{0} м");
            Loc.Add("TORVONEX_UPGRADE_MAXED", "Fully upgraded", "Уже максимум");
            Loc.Add("TORVONEX_UPGRADE_DONE", "{0}: level {1}", "{0}: уровень {1}");
            // {0} is the hero and {1} the new rank. The bonus per rank in the sentence is fixed
            // text and does not follow the rank number.
            Loc.Add("TORVONEX_RANK_UP", "{0} is now a veteran: rank {1} (+10% damage, +5 armor per rank)",
                "{0}: ранг ветерана {1} (+10% урона и +5 брони за ранг)");
            // Takes three arguments: rank, kill count and the kill count for the next rank. For
            // example, (2, 30, 60) gives "Veteran rank 2 (30 kills). Next rank at 60 kills."
            // TORVONEX_RANK_INFO_MAX drops the third value.
            Loc.Add("TORVONEX_RANK_INFO", "Veteran rank {0} ({1} kills). Next rank at {2} kills.",
                "Ранг ветерана {0} ({1} убийств). Следующий ранг: {2} убийств.");
            Loc.Add("TORVONEX_RANK_INFO_MAX", "Veteran rank {0} ({1} kills), the highest.",
                "Ранг ветерана {0} ({1} убийств), высший.");
            Loc.Add("TORVONEX_ERR_NORUN", "No run in progress", "Забег не идёт");
            // The text tells the player the gold was refunded. Only the code that shows this
            // message can make that true.
            Loc.Add("TORVONEX_ERR_FAILED", "Could not recruit (gold refunded)", "Не удалось нанять (золото возвращено)");
            Loc.Add("TORVONEX_ERR_NOLINK", "No connection to the host", "Нет связи с хостом");
            // Nine role labels follow, including the plain "Survivor" one.
            Loc.Add("TORVONEX_ROLE_RANGED", "Ranged damage", "Дальний урон");
            Loc.Add("TORVONEX_ROLE_ASSASSIN", "Assassin", "Убийца");
            Loc.Add("TORVONEX_ROLE_TANK", "Tank", "Танк");
            Loc.Add("TORVONEX_ROLE_MELEE", "Melee", "Ближний бой");
            Loc.Add("TORVONEX_ROLE_CASTER", "Caster", "Заклинатель");
            Loc.Add("TORVONEX_ROLE_SNIPER", "Sniper", "Снайпер");
            Loc.Add("TORVONEX_ROLE_SUPPORT", "Support", "Поддержка");
            Loc.Add("TORVONEX_ROLE_SUMMONER", "Summoner", "Призыватель");
            Loc.Add("TORVONEX_ROLE_GENERIC", "Survivor", "Выживший");

            // ---- run rules ------------------------------------------------
            Loc.Add("TORVONEX_RULES_HEADER", "TorvoNex", "Верховное командование");
            // TORVONEX_RULES_HEADER, just above, repeats the mode name; this subtitle and the edit
            // label go with it on the rules screen.
            Loc.Add("TORVONEX_RULES_SUBTITLE", "Rules of the strategy mode",
                "Правила стратегического режима");
            Loc.Add("TORVONEX_RULES_EDIT", "Edit the TorvoNex rules",
                "Изменить правила «Верховного командования»");
            // The gold description below names this choice by its text inside quotes, so renaming
            // it means changing TORVONEX_RULE_GOLD_DESC in both languages as well.
            Loc.Add("TORVONEX_RULE_CONFIG_NAME", "From settings", "Из настроек");
            Loc.Add("TORVONEX_RULE_GOLD", "Starting gold", "Стартовое золото");
            // The English text escapes its double quotes with \", while the Russian text uses « »
            // guillemets, which need no escaping.
            Loc.Add("TORVONEX_RULE_GOLD_DESC",
                "Gold the army starts the run with. \"From settings\" uses the value of the config file.",
                "Золото армии в начале забега. «Из настроек» берёт значение из файла настроек.");
            Loc.Add("TORVONEX_RULE_PRICE", "Hero prices", "Цены героев");
            Loc.Add("TORVONEX_RULE_PRICE_DESC", "Multiplier on the price of recruiting and reviving heroes.",
                "Множитель цены найма и воскрешения героев.");
            Loc.Add("TORVONEX_RULE_ARMY", "Army size limit", "Предел размера армии");
            Loc.Add("TORVONEX_RULE_ARMY_DESC", "The most heroes the army can have, including the starting one.",
                "Наибольшее число героев в армии, включая стартового.");
            Loc.Add("TORVONEX_RULE_THREAT", "Difficulty per extra hero", "Сложность за каждого героя");
            // The value counts each hero beyond the first. By the text's own scale, a value of 1
            // with four heroes counts as three extra players, and 0.5 would count as one and a
            // half.
            Loc.Add("TORVONEX_RULE_THREAT_DESC",
                "How much each hero beyond the first counts as an extra player for the game's difficulty scaling. 1 = like a real co-op player.",
                "Сколько «игроков» добавляет каждый герой сверх первого при расчёте сложности. 1 = как живой игрок в кооперативе.");
            Loc.Add("TORVONEX_RULE_LOOT", "Item drop rate", "Частота выпадения предметов");
            Loc.Add("TORVONEX_RULE_LOOT_DESC", "Multiplier on the chance that an enemy drops an item.",
                "Множитель шанса, что враг выронит предмет.");
            Loc.Add("TORVONEX_RULE_SHARING", "Item sharing", "Раздача предметов");
            Loc.Add("TORVONEX_RULE_SHARING_DESC", "How the army's items are shared between the heroes.",
                "Как предметы армии делятся между героями.");
            // The Split and Mirror texts describe the two sharing modes. TORVONEX_INV_HINT_SPLIT
            // and TORVONEX_INV_HINT_MIRROR give the matching hint in the items panel.
            Loc.Add("TORVONEX_RULE_SHARING_SPLIT", "Split", "Делить");
            Loc.Add("TORVONEX_RULE_SHARING_SPLIT_DESC",
                "Every item unit belongs to one hero, like in a normal co-op run.",
                "Каждая единица предмета принадлежит одному герою, как в обычном кооперативе.");
            Loc.Add("TORVONEX_RULE_SHARING_MIRROR", "Mirror", "Зеркало");
            Loc.Add("TORVONEX_RULE_SHARING_MIRROR_DESC",
                "Every hero gets a copy of every item (much stronger).",
                "Каждый герой получает копию каждого предмета (намного сильнее).");

            // ---- unit card and skill bar ----------------------------------
            Loc.Add("TORVONEX_CARD_NOSELECTION", "Nobody selected", "Никто не выбран");
            // A pair of texts for the two states of a skill's auto-use, shown on the unit card.
            // TORVONEX_AUTO_ON and TORVONEX_AUTO_OFF are the short toast versions.
            Loc.Add("TORVONEX_CARD_AUTO_ON", "Automatic use: on (the hero uses it by itself)",
                "Автоприменение: вкл. (герой применяет сам)");
            Loc.Add("TORVONEX_CARD_AUTO_OFF", "Automatic use: off (only on your command)",
                "Автоприменение: выкл. (только по вашей команде)");
            // {0} and {1} each take a key label, for using the skill now and for switching
            // auto-use. Both placeholders appear in the Russian text as well.
            Loc.Add("TORVONEX_CARD_SKILL_KEYS", "{0} use it now    {1} automatic use on / off",
                "{0} применить    {1} автоприменение вкл. / выкл.");

            // ---- order bar -------------------------------------------------
            Loc.Add("TORVONEX_CMD_ATTACKMOVE", "Attack-move", "Атака с ходу");
            Loc.Add("TORVONEX_CMD_ATTACKMOVE_DESC",
                "Go to the clicked point and attack everything met on the way. A second click on the icon puts it away.",
                "Идти в указанную точку и атаковать всех по пути. Повторный клик по значку — отмена.");
            Loc.Add("TORVONEX_CMD_STOP", "Stop", "Стоп");
            Loc.Add("TORVONEX_CMD_STOP_DESC", "Cancel every order, queued ones too, and stand where you are.",
                "Отменить все приказы (и очередь) и встать на месте.");
            Loc.Add("TORVONEX_CMD_REVIVE", "Revive", "Воскресить");
            // {0} is the revival price. The text promises two paths: the button takes the first
            // fallen hero, and clicking a card takes that specific hero.
            Loc.Add("TORVONEX_CMD_REVIVE_DESC",
                "Revive the first fallen hero for ${0}. A click on a fallen hero's card revives that one.",
                "Воскресить первого павшего героя за ${0}. Клик по карточке павшего воскрешает именно его.");
            Loc.Add("TORVONEX_CMD_TELEPORTER", "Teleporter", "Телепорт");
            // Describes the three stages of one teleporter command: activate, gather, leave. The
            // TORVONEX_OBJ_TP_ and TORVONEX_TP_ keys further down hold the texts for each stage.
            Loc.Add("TORVONEX_CMD_TELEPORTER_DESC",
                "One command for the whole teleporter: the nearest hero activates it, the army gathers in the zone while it charges, and once it is charged and the boss is dead the army leaves the stage.",
                "Одна команда на весь телепорт: ближайший герой запускает его, армия собирается в зоне, пока он заряжается, а когда он заряжен и босс убит, армия уходит с этапа.");
            Loc.Add("TORVONEX_CMD_HOLD", "Hold", "Держать");
            Loc.Add("TORVONEX_CMD_HOLD_DESC",
                "Hold position: stand still and fight only what comes into range.",
                "Держать позицию: стоять и бить только тех, кто подошёл.");
            Loc.Add("TORVONEX_CMD_FOCUS", "Focus", "Фокус");
            Loc.Add("TORVONEX_CMD_FOCUS_DESC",
                "Focus fire: everybody attacks the clicked enemy and ignores the rest.",
                "Фокус-огонь: все бьют выбранного врага и игнорируют остальных.");
            Loc.Add("TORVONEX_CMD_RETREAT", "Retreat", "Отход");
            Loc.Add("TORVONEX_CMD_RETREAT_DESC", "Run to the rally point without fighting.",
                "Бежать к точке сбора, не вступая в бой.");
            Loc.Add("TORVONEX_CMD_PATROL", "Patrol", "Патруль");
            Loc.Add("TORVONEX_CMD_PATROL_DESC",
                "Patrol between the current place and the clicked point, fighting on the way.",
                "Патрулировать между текущим местом и указанной точкой, сражаясь по пути.");
            Loc.Add("TORVONEX_CMD_RALLY", "Rally", "Сбор");
            Loc.Add("TORVONEX_CMD_RALLY_DESC", "Set the rally point: where reinforcements land and where heroes retreat to.",
                "Задать точку сбора: туда приземляются новобранцы и туда отходят герои.");
            Loc.Add("TORVONEX_CMD_FORMATION", "Formation", "Строй");
            Loc.Add("TORVONEX_CMD_FORMATION_DESC", "Cycle the formation used by move orders: blob, line, column.",
                "Переключить построение для приказов движения: куча, линия, колонна.");
            Loc.Add("TORVONEX_CMD_SEEKENEMIES", "Seek enemies", "Искать врагов");
            // Unlike the other orders, this one is described as lasting until a new order is
            // given.
            Loc.Add("TORVONEX_CMD_SEEKENEMIES_DESC",
                "Go after the nearest enemy anywhere on the map, fight everything on the way, then take the next one. The order stays until you give another.",
                "Идти к ближайшему врагу на всей карте, сражаясь по пути, затем к следующему. Приказ действует, пока не дадите другой.");
            Loc.Add("TORVONEX_CMD_SEEKCHESTS", "Seek chests", "Искать сундуки");
            Loc.Add("TORVONEX_CMD_SEEKCHESTS_DESC",
                "Open every chest of the map the gold can pay for, nearest first; each hero takes its own one. Shops, shrines and printers are not touched.",
                "Открыть все сундуки карты, на которые хватает золота, сначала ближние; каждый герой идёт к своему. Магазины, святыни и принтеры не трогаются.");
            Loc.Add("TORVONEX_SEEK_ENEMIES_GO", "Seeking enemies across the map",
                "Ищем врагов по всей карте");
            // {0} is the number of chests the gold can pay for, for example 4 gives "Seeking
            // chests: 4 affordable". TORVONEX_SEEK_CHESTS_START has no count, and
            // TORVONEX_SEEK_CHESTS_NONE covers a count of zero.
            Loc.Add("TORVONEX_SEEK_CHESTS_GO", "Seeking chests: {0} affordable",
                "Ищем сундуки: по карману {0}");
            Loc.Add("TORVONEX_SEEK_CHESTS_START", "Seeking chests", "Ищем сундуки");
            Loc.Add("TORVONEX_SEEK_CHESTS_NONE", "No chest left that the gold can pay for",
                "Нет сундуков, на которые хватает золота");
            // Section titles for the help sheet. Their five names match the group headings used by
            // the help and order keys.
            Loc.Add("TORVONEX_HELP_SEC_CAMERA", "Camera", "Камера");
            Loc.Add("TORVONEX_HELP_SEC_SELECT", "Selection", "Выделение");
            Loc.Add("TORVONEX_HELP_SEC_GENERAL", "General", "Общее");
            Loc.Add("TORVONEX_HELP_SEC_ORDERS", "Orders", "Приказы");
            Loc.Add("TORVONEX_HELP_SEC_ARMY", "Army and commander", "Армия и командир");
            Loc.Add("TORVONEX_HELP_CLOSE", "F1 or Esc to close", "F1 или Esc — закрыть");
            Loc.Add("TORVONEX_HELP_SEEK", "Seek enemies / chests across the map", "Искать врагов / сундуки по всей карте");
            // Each stance key has a _DESC version for the order bar. The lowercase
            // TORVONEX_STANCE_ words earlier are separate keys.
            Loc.Add("TORVONEX_CMD_STANCE_AGGRESSIVE", "Aggressive stance", "Агрессивная стойка");
            Loc.Add("TORVONEX_CMD_STANCE_AGGRESSIVE_DESC", "Chase every enemy that is seen.",
                "Преследовать каждого замеченного врага.");
            Loc.Add("TORVONEX_CMD_STANCE_DEFENSIVE", "Defensive stance", "Защитная стойка");
            Loc.Add("TORVONEX_CMD_STANCE_DEFENSIVE_DESC", "Fight near the post and return to it afterwards.",
                "Драться у своего поста и возвращаться к нему.");
            Loc.Add("TORVONEX_CMD_STANCE_PASSIVE", "Passive stance", "Пассивная стойка");
            Loc.Add("TORVONEX_CMD_STANCE_PASSIVE_DESC", "Never start a fight, defend only when hit.",
                "Не начинать бой, защищаться только когда бьют.");

            // ---- mini-launchers above the right end of the order bar ------
            Loc.Add("TORVONEX_MINI_BARRACKS", "Barracks", "Казарма");
            Loc.Add("TORVONEX_MINI_ITEMS", "Items", "Предметы");
            Loc.Add("TORVONEX_MINI_HELP", "Hotkeys", "Горячие клавиши");

            // ---- commander abilities --------------------------------------
            Loc.Add("TORVONEX_ABILITY_0_NAME", "Orbital strike", "Удар с орбиты");
            // Ability keys are numbered 0 to 3, with a _NAME and a _DESC each. The 40%, 12 second
            // and 10 second figures in these descriptions are text only.
            Loc.Add("TORVONEX_ABILITY_0_DESC",
                "Three blasts at the clicked point after a short warning. Hits enemies only; the damage grows with the stage.",
                "Три взрыва в указанной точке после короткого предупреждения. Бьёт только врагов; урон растёт со стадией.");
            Loc.Add("TORVONEX_ABILITY_1_NAME", "Field medic", "Медик");
            Loc.Add("TORVONEX_ABILITY_1_DESC",
                "Heals every hero for 40% of their health and adds a small barrier.",
                "Лечит каждого героя на 40% здоровья и даёт небольшой барьер.");
            Loc.Add("TORVONEX_ABILITY_2_NAME", "War cry", "Боевой клич");
            Loc.Add("TORVONEX_ABILITY_2_DESC",
                "Every hero gets bonus attack and movement speed for 12 seconds.",
                "Каждый герой получает бонус к скорости атаки и движения на 12 секунд.");
            Loc.Add("TORVONEX_ABILITY_3_NAME", "Mark", "Метка");
            Loc.Add("TORVONEX_ABILITY_3_DESC",
                "Mark an enemy: it takes extra damage for 10 seconds and every hero attacks it.",
                "Пометить врага: он получает больше урона 10 секунд, и все герои атакуют его.");
            // Both take a number of seconds in {0}. This one is the refusal message, and
            // TORVONEX_ABILITY_COOLDOWN_INFO is the plain value.
            Loc.Add("TORVONEX_ABILITY_COOLDOWN", "Ability is recharging: {0} s",
                "Способность перезаряжается: {0} с");
            Loc.Add("TORVONEX_ABILITY_COOLDOWN_INFO", "Cooldown: {0} s", "Перезарядка: {0} с");
            Loc.Add("TORVONEX_ABILITY_NOHEROES", "No living heroes", "Нет живых героев");
            Loc.Add("TORVONEX_ABILITY_NOTARGET", "Click on an enemy", "Нажмите на врага");
            // The point hint fits the strike ability, which targets a clicked point, and the
            // target hint fits the mark ability, which targets an enemy.
            Loc.Add("TORVONEX_HINT_ABILITY_POINT", "Click a point for the strike (right click cancels)",
                "Нажмите точку для удара (правая кнопка - отмена)");
            Loc.Add("TORVONEX_HINT_ABILITY_TARGET", "Click an enemy to mark it (right click cancels)",
                "Нажмите на врага, чтобы пометить (правая кнопка - отмена)");
            Loc.Add("TORVONEX_HELP_ABILITIES", "Commander abilities", "Способности командира");

            // ---- command cursor -------------------------------------------
            Loc.Add("TORVONEX_CURSOR_MOVE", "Move", "Идти");
            Loc.Add("TORVONEX_CURSOR_ATTACK", "Attack", "Атаковать");
            Loc.Add("TORVONEX_CURSOR_FOLLOW", "Follow", "Следовать");
            Loc.Add("TORVONEX_CURSOR_INTERACT", "Use", "Использовать");
            Loc.Add("TORVONEX_CURSOR_SELECT", "Select", "Выбрать");
            // The leading space lets this text be added straight after a cursor label, turning
            // "Move" into "Move (queued)". Removing the space would join the words.
            Loc.Add("TORVONEX_CURSOR_QUEUE", " (queued)", " (в очередь)");

            // ---- loot object -----------------------------------------------
            Loc.Add("TORVONEX_PRICE_LUNAR", "{0} lunar", "{0} лун.");
            // In the price item key below, the placeholder goes at the end in Russian ("предмет
            // x{0}") but at the start in English ("{0} item"). This works because each language
            // places its own index.
            Loc.Add("TORVONEX_PRICE_HEALTH", "{0}% HP", "{0}% здоровья");
            Loc.Add("TORVONEX_PRICE_ITEM", "{0} item", "предмет x{0}");
            Loc.Add("TORVONEX_LOOT_NEEDGOLD", "Not enough gold: ${0}", "Не хватает золота: ${0}");
            Loc.Add("TORVONEX_LOOT_CANNOTPAY", "The army cannot pay for this", "Армии нечем за это заплатить");
            // The same format in both languages: two values joined by a dash.
            Loc.Add("TORVONEX_LOOT_GOING", "{0} — {1}", "{0} — {1}");
            // {0} is a name and {1} an amount shown after a literal $. For example, ("Huntress",
            // 50) gives "Huntress: not enough gold ($50)".
            Loc.Add("TORVONEX_LOOT_FAILED_GOLD", "{0}: not enough gold (${1})", "{0}: не хватило золота (${1})");
            Loc.Add("TORVONEX_LOOT_FAILED_PRICE", "{0} has nothing to pay with", "{0}: нечем заплатить");
            Loc.Add("TORVONEX_LOOT_FAILED_REACH", "{0} cannot get there", "{0}: не может туда дойти");

            // ---- gold / purse display -------------------------------------
            Loc.Add("TORVONEX_PURSE_TITLE", "The army's purse", "Казна армии");
            // Five placeholders plus \n line breaks. (30, 250, 3, 8, 100) gives "+30 gold a
            // minute.", then "Next hero: $250 (the army has 3 of 8).", then "A revival: $100." The
            // style tag wraps only the income figure.
            Loc.Add("TORVONEX_PURSE_TIP", "<style=cIsHealing>+{0}</style> gold a minute.\nNext hero: ${1} (the army has {2} of {3}).\nA revival: ${4}.",
                "<style=cIsHealing>+{0}</style> золота в минуту.\nСледующий герой: ${1} (в армии {2} из {3}).\nВоскрешение: ${4}.");
            // The colour goes in {0} before the price in {1}, the same scheme as
            // TORVONEX_ROSTER_REVIVE.
            Loc.Add("TORVONEX_PURSE_HIRE", "hire <color={0}>${1}</color>",
                "найм <color={0}>${1}</color>");
            Loc.Add("TORVONEX_PURSE_FULL", "army full", "армия полна");

            // ---- items ------------------------------------------------------
            Loc.Add("TORVONEX_TOP_ITEMS", "Items", "Предметы");
            // A single count in {0}, for example 12 gives "The army has 12.".
            Loc.Add("TORVONEX_ITEMS_ARMY_COUNT", "The army has {0}.", "У армии: {0}.");
            Loc.Add("TORVONEX_ITEMS_OPEN", "who carries what", "у кого что");
            Loc.Add("TORVONEX_KEY_CLICK", "Click", "Клик");
            Loc.Add("TORVONEX_ITEM_CARD", "item card", "карточка предмета");
            Loc.Add("TORVONEX_ITEM_CARD_CLOSE", "Click or Esc to close", "Клик или Esc — закрыть");

            // ---- objectives -------------------------------------------------
            Loc.Add("TORVONEX_OBJ_TP_ACTIVATE", "activate", "запустить");
            Loc.Add("TORVONEX_OBJ_TP_GATHER", "gather", "собрать");
            Loc.Add("TORVONEX_OBJ_TP_LEAVE", "leave the stage", "уйти с этапа");
            // {0} counts the heroes inside the zone and {1} the total, so (3, 4) gives "in the
            // zone 3/4".
            Loc.Add("TORVONEX_OBJ_IN_ZONE", "in the zone {0}/{1}", "в зоне {0}/{1}");
            // Same counting pattern as the zone line: opened chests over all chests.
            // TORVONEX_OBJ_CHESTS_KEY is the short label for the seek action.
            Loc.Add("TORVONEX_OBJ_CHESTS", "Open the chests ({0}/{1})", "Откройте сундуки ({0}/{1})");
            Loc.Add("TORVONEX_OBJ_CHESTS_KEY", "seek", "искать");

            // ---- revival and alerts ---------------------------------------
            Loc.Add("TORVONEX_REVIVE_NONE", "Nobody has fallen", "Никто не пал");
            Loc.Add("TORVONEX_REVIVE_ALIVE", "The hero is alive", "Герой жив");
            Loc.Add("TORVONEX_REVIVED", "Revived: {0}", "Воскрешён: {0}");
            // Both alerts take the hero name in {0}. TORVONEX_HELP_ALERT names the action that
            // flies the camera to the latest one.
            Loc.Add("TORVONEX_ALERT_DIED", "{0} has fallen", "{0} погиб");
            Loc.Add("TORVONEX_ALERT_LOWHP", "{0} is almost dead", "{0} на грани гибели");
            Loc.Add("TORVONEX_HELP_ALERT", "Fly to the last alert", "Перелёт к последнему оповещению");
            Loc.Add("TORVONEX_HELP_REVIVE", "Revive the first fallen hero", "Воскресить первого павшего героя");
            Loc.Add("TORVONEX_HELP_TELEPORTER", "Teleporter: activate / gather / leave",
                "Телепорт: запустить / собраться / уйти");
            Loc.Add("TORVONEX_TP_NONE", "No teleporter on this stage", "На этой стадии нет телепорта");
            // Same text as TORVONEX_ABILITY_NOHEROES, kept under a separate key for the teleporter
            // messages.
            Loc.Add("TORVONEX_TP_NOHEROES", "No living heroes", "Нет живых героев");
            Loc.Add("TORVONEX_TP_ACTIVATING", "The nearest hero activates the teleporter",
                "Ближайший герой запускает телепорт");
            Loc.Add("TORVONEX_TP_LEAVING", "The nearest hero goes to leave the stage",
                "Ближайший герой идёт, чтобы покинуть стадию");
            Loc.Add("TORVONEX_TP_GATHER", "The army gathers at the teleporter", "Армия собирается у телепорта");
            Loc.Add("TORVONEX_TP_BUSY", "The teleporter is busy", "Телепорт занят");

            // ---- defeat -----------------------------------------------------
            Loc.Add("TORVONEX_DEFEAT_CAN_REVIVE",
                "All heroes have fallen! Revive one within {0} s ({1}) or the run is lost",
                "Все герои пали! Воскресите одного за {0} с ({1}), иначе забег проигран");
            // Here and in the can-revive text above, {0} is a number of seconds. In the can-revive
            // text {1} sits inside parentheses. In this one {1} is a price after $, and {2} ends
            // the sentence after "or now:".
            Loc.Add("TORVONEX_DEFEAT_AUTO_REVIVE",
                "All heroes have fallen! Revival in {0} s for ${1}, or now: {2}",
                "Все герои пали! Воскрешение через {0} с за ${1}, или сразу: {2}");
            // Only one placeholder, the seconds left. It is the version for when no revival can be
            // paid.
            Loc.Add("TORVONEX_DEFEAT_BROKE",
                "All heroes have fallen and there is no gold to revive: the run ends in {0} s",
                "Все герои пали, а золота на воскрешение нет: забег закончится через {0} с");
            Loc.Add("TORVONEX_DEFEAT_TIP_TITLE", "Revival", "Воскрешение");
            // {0} is the revival price. The title and the tip make up one tooltip.
            Loc.Add("TORVONEX_DEFEAT_TIP", "A click revives the first fallen hero for ${0}.",
                "Клик воскрешает первого павшего героя за ${0}.");

            // ---- roster panel ---------------------------------------------
            Loc.Add("TORVONEX_ROSTER_REVIVE", "revive <color={0}>${1}</color>",
                "воскресить <color={0}>${1}</color>");
            // {0} is the revival price shown after a literal $.
            Loc.Add("TORVONEX_ROSTER_FALLEN", "Fallen. A click revives them for ${0}.",
                "Пал. Клик воскрешает за ${0}.");
            // Lists the three click actions on a roster card.
            Loc.Add("TORVONEX_ROSTER_HINT", "Click: select. Shift+click: add. Double click: fly the camera there.",
                "Клик: выбрать. Shift+клик: добавить. Двойной клик: камера к герою.");
            Loc.Add("TORVONEX_ROSTER_STANCE", "Stance:", "Стойка:");
            // The lowercase TORVONEX_ORDER_ words below fit after this label, as in "Order:
            // patrolling".
            Loc.Add("TORVONEX_ROSTER_ORDER", "Order:", "Приказ:");
            Loc.Add("TORVONEX_ORDER_MOVE", "moving", "идёт");
            Loc.Add("TORVONEX_ORDER_ATTACKMOVE", "attack-move", "атака-движение");
            Loc.Add("TORVONEX_ORDER_ATTACK", "attacking", "атакует");
            Loc.Add("TORVONEX_ORDER_HOLD", "holding", "держит");
            Loc.Add("TORVONEX_ORDER_FOLLOW", "following", "следует");
            Loc.Add("TORVONEX_ORDER_RETREAT", "retreating", "отходит");
            Loc.Add("TORVONEX_ORDER_PATROL", "patrolling", "патрулирует");
            Loc.Add("TORVONEX_ORDER_INTERACT", "using an object", "использует объект");
            Loc.Add("TORVONEX_ORDER_CAST", "casting", "применяет умение");
            Loc.Add("TORVONEX_ORDER_SEEKENEMIES", "seeking enemies", "ищет врагов");
            Loc.Add("TORVONEX_ORDER_SEEKCHESTS", "seeking chests", "ищет сундуки");

            // ---- items panel ----------------------------------------------
            Loc.Add("TORVONEX_HELP_INVENTORY", "Items: who carries what, drag to give",
                "Предметы: у кого что, перетащите, чтобы передать");
            // {0} is the total item count, for example 7 gives "Army items (7 total)".
            Loc.Add("TORVONEX_INV_TITLE", "Army items ({0} total)", "Предметы армии (всего {0})");
            // This hint fits the split sharing mode, where items can be handed over. The mirror
            // hint below states that nothing can be handed over.
            Loc.Add("TORVONEX_INV_HINT_SPLIT",
                "Drag an item onto another hero to give it; Shift: the whole stack",
                "Перетащите предмет на другого героя, чтобы отдать; Shift — вся стопка");
            Loc.Add("TORVONEX_INV_HINT_MIRROR",
                "Mirror: every hero has every item, nothing to hand over",
                "Зеркало: у каждого героя есть все предметы, передавать нечего");
            Loc.Add("TORVONEX_INV_AUTO", "Auto-distribute", "Раздать заново");
            Loc.Add("TORVONEX_INV_AUTO_DONE", "Items redistributed by role", "Предметы розданы заново по ролям");
            Loc.Add("TORVONEX_INV_EMPTY", "no items yet", "предметов пока нет");
            // {0} is the number of entries left out, for example 3 gives "+3 more".
            Loc.Add("TORVONEX_INV_MORE", "+{0} more", "ещё +{0}");
            Loc.Add("TORVONEX_INV_EQUIPMENT", "Equipment", "Снаряжение");
            Loc.Add("TORVONEX_INV_SPARE", "Spare equipment (drag onto a hero):",
                "Запасное снаряжение (перетащите на героя):");
            Loc.Add("TORVONEX_INV_NOEQUIP", "no equipment", "без снаряжения");
            // Identical format in both languages, with three values: from, to and what moved. For
            // example, ("A", "B", "Soldier's Syringe") gives "A -> B: Soldier's Syringe".
            Loc.Add("TORVONEX_INV_MOVED", "{0} -> {1}: {2}", "{0} -> {1}: {2}");
            Loc.Add("TORVONEX_INV_COUNT", "Owned: {0}", "В наличии: {0}");
            Loc.Add("TORVONEX_INV_DEAD", "fallen", "пал");
        }
    }
}
