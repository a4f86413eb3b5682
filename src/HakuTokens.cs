/*
 * Registers the survivor's display text as language tokens, once in English and once for each of
 * two Spanish locale codes, with every key built from the same QUANENIA_HAKU_ prefix. The numbers
 * shown in the descriptions are literals written into the strings here, and P turns a coefficient
 * into a whole percentage. Any change to a shown number therefore has to be made in both
 * languages. The skin name keys must match the names HakuSkins passes when it creates its skins.
 */
using System;
using HakuMod.Modules;

namespace HakuMod.Survivors.Haku
{
    public static class HakuTokens
    {
        // coefficients as percentages (0.52 -> "52")
        static string P(float coefficient) => (100f * coefficient).ToString("0");

        /// <summary>
        /// English tokens are added with no language code, while Spanish ones pass each code in
        /// spanishLanguages.
        /// </summary>
        public static void Init()
        {
            AddEnglish();
            AddSpanish();
        }

        static void AddEnglish()
        {
            // The prefix plus MASK_SKIN_NAME gives QUANENIA_HAKU_MASK_SKIN_NAME, the token
            // HakuSkins creates the masked skin with; the same holds for KIMONO_SKIN_NAME.
            string prefix = "QUANENIA_HAKU_";
            // Two line breaks in a row leave a blank line between the points of the description.
            string line = Environment.NewLine;

            string desc = "Haku fights from afar and from his ice mirrors: set them, go into them, strike out of all of them at once.";
            desc += "<color=#CCD3E0>" + line + line;
            desc += "< ! > Every hit of your skills leaves an ice needle round you; the Sensatsu Suisho lets them all go." + line + line;
            desc += "< ! > Set mirrors with your utility, then press Interact by one to go into it: from inside, every attack comes out of every mirror, and your utility passes you to another." + line + line;
            desc += "< ! > With 3 mirrors near, X raises the dome of ice mirrors round your target. Strike its mirrors, or go into it and dance." + line + line;
            desc += "< ! > Chakra control: hold Jump against a wall to run on it." + line + line;

            Language.Add(prefix + "NAME", "Haku");
            Language.Add(prefix + "DESCRIPTION", desc);
            Language.Add(prefix + "SUBTITLE", "The Demonic Ice Mirrors");
            Language.Add(prefix + "LORE", "The last of a clan hunted for its ice. Taken in by Zabuza, Haku became his weapon, and asked for nothing but to be of use to him.");

            Language.Add(prefix + "OUTRO_FLAVOR", "..and so Haku left, a tool that had found its own reason.");
            Language.Add(prefix + "OUTRO_FAILURE", "..and so Haku fell, like snow that never reaches spring.");

            Language.Add(prefix + "PASSIVE_NAME", "Hyoton");
            // {0:0} with 8f prints 8, and P(0.25f) gives 100 × 0.25 = 25, so the slow reads -25%.
            Language.Add(prefix + "PASSIVE_DESCRIPTION", string.Format(
                "Every hit of your skills leaves an <style=cIsDamage>ice needle</style> round you ({0:0}s each, no limit; your senbon, one a throw; your mirrors, one a volley). Standing still, they don't melt. ",
                8f)
                + "Your hits <style=cIsUtility>chill</style>: -" + P(0.25f) + "% speed.");

            Language.Add(prefix + "PRIMARY_SENBON_NAME", "Senbon");
            // The interpolated holes print the counts directly. The 0 format rounds P(0.52f) to
            // 52, P(0.4f) to 40 and P(3.3f) to 330, and {5f:0} prints 5.
            Language.Add(prefix + "PRIMARY_SENBON_DESCRIPTION", $"Throw {3} senbon for <style=cIsDamage>{P(0.52f)}%</style> each. "
                + $"From inside a mirror: every mirror throws {3} x <style=cIsDamage>{P(0.4f)}%</style> at the enemy nearest it. "
                + $"In the air, looking down: a <style=cIsDamage>dive kick</style>, <style=cIsDamage>{P(3.3f)}%</style> in {5f:0}m where you land.");

            Language.Add(prefix + "SECONDARY_SENSATSU_NAME", "Sensatsu Suisho");
            // P(4f) prints 400 and P(0.5f) prints 50; {1f:0} prints the one-second cooldown cut as
            // 1.
            Language.Add(prefix + "SECONDARY_SENSATSU_DESCRIPTION", $"A sphere of water needles closes on your target: <style=cIsDamage>{P(4f)}%</style> in {6f:0}m. "
                + $"Lets go every ice needle into it, <style=cIsDamage>+{P(0.5f)}%</style> each, and takes {1f:0}s off your other cooldowns.");

            Language.Add(prefix + "UTILITY_MIRROR_NAME", "Ice Mirror");
            // {6} serves as the mirror limit and {6f:0} as the seconds inside, both printing 6;
            // P(1.5f) gives 150 and {3} gives the charge count.
            Language.Add(prefix + "UTILITY_MIRROR_DESCRIPTION", $"Set an ice mirror where you aim. Up to {6}: a new one bursts the oldest (<style=cIsDamage>{P(1.5f)}%</style>). "
                + $"<style=cIsUtility>Interact</style> by one to go into it: <style=cIsUtility>untouchable</style> for up to {6f:0}s; this key passes you to the mirror you aim at. {3} charges.");

            Language.Add(prefix + "SPECIAL_TSUBAME_NAME", "Tsubame Fubuki");
            // {8} is an int literal, so it prints as 8 with no format; P(2.5f) gives 250.
            Language.Add(prefix + "SPECIAL_TSUBAME_DESCRIPTION", $"{8} swallows of ice hunt the enemy at your crosshair, each bursting for <style=cIsDamage>{P(2.5f)}%</style> damage in an area.");

            Language.Add(prefix + "DOME_NAME", "Makyo Hyosho");
            // The arguments fill the holes in order: 3 mirrors, 1f as 1 second, P(0.1f) as 10
            // percent and 8f as 8 seconds. {2} takes the string from P with no further format.
            Language.Add(prefix + "DOME_DESCRIPTION", string.Format(
                "Needs {0} of your mirrors near (each extra: +{1:0}s, +{2}%). A dome of ice mirrors traps your target and what's round it for {3:0}s. ",
                3, 1f, P(0.1f), 8f)
                + "Strike a mirror: the attack comes out of all of them. <style=cIsUtility>Interact</style> by one: you dance through every mirror, striking. It bursts inward at its end.");
            // Prompt tokens for mirror and dome interactions; each has a Spanish counterpart under
            // the same key below.
            Language.Add(prefix + "MIRROR_ENTER", "Go into the mirror");
            Language.Add(prefix + "MIRROR_GUEST_ENTER", "Step into Haku's mirror");
            Language.Add(prefix + "MIRROR_WAIT", "The mirror isn't ready yet");
            Language.Add(prefix + "DOME_ENTER", "Dance of the mirrors");
            Language.Add(prefix + "MIRROR_TRAVEL", "Pass to the marked mirror");
            Language.Add(prefix + "MIRROR_AIM", "Aim at another mirror to pass to it");
            Language.Add(prefix + "MIRROR_EXIT", "Come out");

            Language.Add(prefix + "MASK_SKIN_NAME", "Hunter-nin");
            Language.Add(prefix + "KIMONO_SKIN_NAME", "First Encounter");
        }

        /// <summary>
        /// Builds the description once, then adds every token once per locale code, so both Spanish
        /// locales get identical text.
        /// </summary>
        static void AddSpanish()
        {
            // Must stay equal to the English prefix, or the Spanish tokens land under other keys.
            string prefix = "QUANENIA_HAKU_";
            string line = Environment.NewLine;

            string desc = "Haku pelea a distancia y desde sus espejos de hielo: ponlos, entra en ellos y ataca por todos a la vez.";
            desc += "<color=#CCD3E0>" + line + line;
            desc += "< ! > Cada golpe de tus habilidades deja una aguja de hielo a tu alrededor; el Sensatsu Suishō las suelta todas." + line + line;
            desc += "< ! > Pon espejos con la utilidad y pulsa Interactuar junto a uno para entrar: desde dentro, cada ataque sale por todos los espejos y la utilidad te pasa a otro." + line + line;
            desc += "< ! > Con 3 espejos cerca, X levanta la cúpula de espejos sobre tu objetivo. Ataca sus espejos, o entra en ella y danza." + line + line;
            desc += "< ! > Control del chakra: mantén Saltar contra una pared para correr por ella." + line + line;

            // spanishLanguages is declared at the end of the class, but as a static field it is
            // initialised before this method can read it.
            foreach (string language in spanishLanguages)
            {
                Language.Add(prefix + "NAME", "Haku", language);
                Language.Add(prefix + "DESCRIPTION", desc, language);
                Language.Add(prefix + "SUBTITLE", "Los espejos demoníacos de hielo", language);
                Language.Add(prefix + "LORE", "El último de un clan perseguido por su hielo. Acogido por Zabuza, Haku se convirtió en su arma, y no pidió nada más que serle útil.", language);

                Language.Add(prefix + "OUTRO_FLAVOR", "..y así se fue Haku, una herramienta que encontró su propia razón.", language);
                Language.Add(prefix + "OUTRO_FAILURE", "..y así cayó Haku, como la nieve que nunca llega a la primavera.", language);

                Language.Add(prefix + "PASSIVE_NAME", "Hyōton", language);
                // Same literals as the English passive: 8 seconds per needle and a 25% slow.
                Language.Add(prefix + "PASSIVE_DESCRIPTION", string.Format(
                    "Cada golpe de tus habilidades deja una <style=cIsDamage>aguja de hielo</style> a tu alrededor ({0:0}s cada una, sin tope; tus senbon, una por lanzamiento; tus espejos, una por ráfaga). Quieto, no se derriten. ",
                    8f)
                    + "Tus golpes <style=cIsUtility>congelan</style>: -" + P(0.25f) + "% de velocidad.", language);

                Language.Add(prefix + "PRIMARY_SENBON_NAME", "Senbon", language);
                // These numbers repeat the English senbon text: 3 senbon, 52%, 40%, 330% and 5 m.
                Language.Add(prefix + "PRIMARY_SENBON_DESCRIPTION", $"Lanza {3} senbon de <style=cIsDamage>{P(0.52f)}%</style> cada uno. "
                    + $"Desde dentro de un espejo: cada espejo lanza {3} x <style=cIsDamage>{P(0.4f)}%</style> al enemigo más cercano. "
                    + $"En el aire, mirando abajo: <style=cIsDamage>patada en picado</style>, <style=cIsDamage>{P(3.3f)}%</style> en {5f:0}m donde caes.", language);

                Language.Add(prefix + "SECONDARY_SENSATSU_NAME", "Sensatsu Suishō", language);
                Language.Add(prefix + "SECONDARY_SENSATSU_DESCRIPTION", $"Una esfera de agujas de agua se cierra sobre tu objetivo: <style=cIsDamage>{P(4f)}%</style> en {6f:0}m. "
                    + $"Suelta en ella todas tus agujas de hielo, <style=cIsDamage>+{P(0.5f)}%</style> cada una, y resta {1f:0}s a tus otras recargas.", language);

                Language.Add(prefix + "UTILITY_MIRROR_NAME", "Espejo de hielo", language);
                // Keep in step with the English mirror text: a limit of 6, 150%, 6 seconds and 3
                // charges.
                Language.Add(prefix + "UTILITY_MIRROR_DESCRIPTION", $"Pon un espejo de hielo donde apuntes. Hasta {6}: uno nuevo revienta el más antiguo (<style=cIsDamage>{P(1.5f)}%</style>). "
                    + $"<style=cIsUtility>Interactúa</style> junto a uno para entrar: <style=cIsUtility>intocable</style> hasta {6f:0}s; esta tecla te pasa al espejo que apuntes. {3} cargas.", language);

                Language.Add(prefix + "SPECIAL_TSUBAME_NAME", "Tsubame Fubuki", language);
                Language.Add(prefix + "SPECIAL_TSUBAME_DESCRIPTION", $"{8} golondrinas de hielo cazan al enemigo de la mira y estallan en área: <style=cIsDamage>{P(2.5f)}%</style> cada una.", language);

                Language.Add(prefix + "DOME_NAME", "Makyō Hyōshō", language);
                // Same argument order as the English dome text, so a changed number goes into both
                // calls.
                Language.Add(prefix + "DOME_DESCRIPTION", string.Format(
                    "Necesita {0} de tus espejos cerca (cada uno extra: +{1:0}s, +{2}%). Una cúpula de espejos de hielo encierra a tu objetivo y lo que le rodea durante {3:0}s. ",
                    3, 1f, P(0.1f), 8f)
                    + "Ataca un espejo: el ataque sale por todos. <style=cIsUtility>Interactúa</style> junto a uno: danzas por todos los espejos golpeando. Al acabar revienta hacia dentro.", language);
                Language.Add(prefix + "MIRROR_ENTER", "Entrar en el espejo", language);
                Language.Add(prefix + "MIRROR_GUEST_ENTER", "Entrar en el espejo de Haku", language);
                Language.Add(prefix + "MIRROR_WAIT", "El espejo aún no está listo", language);
                Language.Add(prefix + "DOME_ENTER", "Danza de los espejos", language);
                Language.Add(prefix + "MIRROR_TRAVEL", "Pasar al espejo marcado", language);
                Language.Add(prefix + "MIRROR_AIM", "Apunta a otro espejo para pasar a él", language);
                Language.Add(prefix + "MIRROR_EXIT", "Salir", language);

                // Spanish skin names under the same keys HakuSkins uses.
                Language.Add(prefix + "MASK_SKIN_NAME", "Cazador ninja", language);
                Language.Add(prefix + "KIMONO_SKIN_NAME", "Primer encuentro", language);
            }
        }

        /// <summary>
        /// Each listed code gets the full Spanish token set, so adding a code adds it for every key
        /// above.
        /// </summary>
        static readonly string[] spanishLanguages = { "es-419", "es-ES" };
    }
}
