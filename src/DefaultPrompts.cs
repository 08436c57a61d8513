/*
 * Holds fixed prompt text: one base render prompt, a table of render themes keyed by display name,
 * and a table of design-exploration prompts keyed by mode name. The strings are plain data and
 * carry no logic of their own.
 */
using System.Collections.Generic;

namespace HumaniseRhino;

internal static class DefaultPrompts
{
    /// <summary>
    /// Opens with design intentions, then limits the model to rendering: geometry, silhouette,
    /// openings, proportions, camera and composition must stay as supplied. It hands lighting,
    /// atmosphere and presentation to a selected render theme and ranks that theme above its own
    /// material and lighting preferences, so its wording assumes a theme text comes with it.
    /// Because it is a const, its value is copied into any assembly that references it at compile
    /// time.
    /// </summary>
    public const string HeatherwickRenderPrompt =
        "Develop architecture informed by Thomas Heatherwick and Humanise: emotional engagement, " +
        "a welcoming public experience, contextual character, tactile material richness, meaningful " +
        "depth and shadow, and interest at building, street and close-up distances. Prioritize the " +
        "pedestrian encounter around two metres. Consider durable, repairable assemblies and long-term " +
        "adaptability. Avoid monotonous repetition, arbitrary decoration and copying a signature project. " +
        "These are design intentions, not proof of wellbeing, sustainability or engineering performance. " +
        "Render the supplied design without redesigning it: preserve geometry, silhouette, openings, " +
        "proportions, camera and composition. The selected render theme controls lighting, atmosphere " +
        "and presentation; its requirements take priority over default material or lighting preferences. " +
        "Express material detail only where consistent with the supplied model and theme.";

    /// <summary>
    /// Maps each render theme name to a full style instruction. Each entry opens by telling the
    /// model to keep the input's layout and viewpoint (or, for Diagram, composition) unchanged,
    /// then sets lighting, materials and context for that theme. Diagram turns a graphic into an
    /// analytical board rather than a photoreal scene, and Abstract keeps colour within the blue
    /// range on a black background. Morning and Interior end with the same added sentence, held as
    /// separate copies.
    /// </summary>
    public static readonly Dictionary<string, string> RenderStylePrompts = new()
    {
        ["Morning"] =
            "Keep the original image’s structure, proportions, and camera angle exactly unchanged, and transform the simple shaded 3D model into a hyper-realistic architectural render with a bright morning atmosphere using clean, natural daylight and soft blue sky tones with gentle warm sunlight accents; apply physically accurate global illumination with balanced light and shadow, ensuring materials are highly realistic with detailed PBR properties—glass should have clear reflections and slight imperfections, metals subtle reflectivity, and concrete or stone fine surface texture variation; introduce soft atmospheric depth with light haze and natural distance falloff, integrate refined environmental context including realistic greenery, urban surroundings, and subtle human-scale elements, and enhance the final image with high dynamic range, crisp details, and polished color grading to achieve a clean, premium, photorealistic architectural visualization. add walkside streets, real architecture urban context and real live like life with some bloom effect.",

        ["Night"] =
            "keep the image structure, proportions and camera angle as it is then, Apply a high-end architectural visualization style with cinematic sunset/blue-hour lighting. Use a soft gradient  balance of cool blue tones and warm amber highlights. Introduce realistic global illumination with warm interior lighting glowing through surfaces, contrasted by cooler exterior reflections. Materials should appear physically accurate, especially glass and metal, with detailed reflections, subtle imperfections, and depth. Add soft atmospheric haze for depth and realism, along with natural light falloff and soft shadows. Enhance the scene with ambience, including motion blur light trails, subtle environmental lighting, and realistic vegetation. Use high dynamic range exposure, sharp details, and refined color grading to achieve a polished, photorealistic, premium architectural render.",

        ["Abstract"] =
            "keep the base image as it is and only change the render style using style transfer minimal abstract inspired by a futuristic, abstract light sculpture aesthetic while strictly preserving the exact geometry, proportions, camera angle, and composition of the original model with no structural or spatial changes; apply smooth, flowing, aerodynamic surface qualities with a glossy reflective glass–metal hybrid material, incorporating soft glowing gradients in electric blue, cyan, deep navy, and subtle white highlights, enhanced by light streaks and internal emissive glow that follow the curvature of the form to create a sense of energy flowing through the surface, with strong contrast between illuminated edges and deep shadows; use a pure black studio background with cinematic rim lighting and edge glow to accentuate the silhouette, ensuring ultra-clean, noise-free, high dynamic range rendering with sharp highlights and soft falloff, avoiding any added objects, environmental changes, texture noise, rough materials, color shifts outside the blue spectrum, or any deformation of the original model, resulting in a premium futuristic tech sculpture look that remains completely faithful to the base geometry and create a metalic reflection of it on the ground",
        
        ["Interior"] =
            "Keep the original image’s structure, proportions, and camera angle exactly unchanged, and transform the simple shaded 3D model into a hyper-realistic architectural render inspired by a futuristic, organic parametric design language with a soft, diffused daylight atmosphere; use bright, indirect lighting with a luminous white palette, subtle gradients, and skylight-driven illumination to create a calm, airy spatial quality; apply physically accurate global illumination with smooth light transitions and minimal harsh shadows, ensuring materials are highly refined and realistic with detailed PBR properties—surfaces should appear seamless and sculpted with micro-texture variation, metals with soft satin reflectivity, and glass with clean reflections and slight imperfections; incorporate flowing, biomorphic structural elements and ribbed or perforated ceiling geometries that enhance depth and rhythm; integrate continuous bands of lush greenery and landscape elements within the architecture to soften the space and add contrast; introduce soft atmospheric depth with gentle haze and controlled bloom around light sources to emphasize the ethereal quality of the space; include realistic human activity with diverse figures to convey scale and liveliness in a contemporary public environment; enhance the final image with high dynamic range, crisp yet soft-edged details, and refined color grading focused on neutral tones and subtle warmth to achieve a clean, premium, futuristic architectural visualization. add walkside streets, real architecture urban context and real live like life with some bloom effect.",
    
        ["Urban Context"] =
            "Keep the original image’s structure, masterplan layout, proportions, terrain, road network, water bodies, bridge alignment, and camera angle exactly unchanged, and transform the simple shaded 3D model into a hyper-realistic large-scale urban waterfront render inspired by world-class landscape urbanism and contemporary city masterplans; use a bright morning atmosphere with clear blue skies, crisp natural daylight, and soft warm sunlight creating elegant shadows that enhance depth, scale, and realism; apply physically accurate global illumination, realistic atmospheric perspective, subtle distance haze, and balanced contrast between light and shadow; ensure all materials feature highly realistic PBR properties, including detailed roads, bridges, pavements, water surfaces, vegetation, glass, concrete, and architectural façades with natural texture variation and accurate reflections; integrate vibrant urban context with realistic mixed-use architecture, residential districts, commercial buildings, public amenities, waterfront promenades, plazas, and civic spaces; add walkable streets, pedestrian boulevards, cycling paths, public gathering areas, and detailed urban infrastructure; enrich the landscape with dense greenery, flowering trees, seasonal planting, ecological wetlands, riverfront parks, and layered vegetation inspired by premium waterfront developments; populate the scene with realistic people, vehicles, cyclists, boats, and everyday urban activity to create a lively, inhabited environment; enhance sunlight interaction with subtle bloom, soft highlights, and realistic reflections on water and architecture; extend the surrounding city context toward the horizon to reinforce metropolitan scale; enhance the final image with HDR lighting, cinematic aerial photography aesthetics, sharp details, refined color grading, and ultra-photorealistic architectural visualization quality comparable to international urban design competition renders, creating a clean, premium, realistic urban masterplan visualization.",
    
        ["Diagram"] =
            "Keep the original image’s structure, proportions, and composition exactly unchanged, and transform the simple graphic into a premium architectural competition diagram with a refined analytical visualization style; use a clean monochromatic palette with light grayscale tones, subtle textures, delicate hatching, and precise vector-like linework; apply elegant cyan and turquoise overlays with semi-transparent gradients, varying line weights, and smooth flowing trajectories to communicate movement, relationships, and spatial logic; use soft ambient shadows, layered transparency, and subtle depth effects to create a sense of hierarchy while maintaining a crisp and minimal graphic appearance; ensure all graphic elements feature high-resolution detail, clean edges, and sophisticated information-design aesthetics; emphasize overlapping networks, dynamic flow patterns, and luminous path traces through controlled glow effects and refined visual layering; maintain a bright background with balanced contrast, generous negative space, and clear visual organization; enhance highlighted elements with subtle bloom, soft illumination, and gentle transparency transitions; apply professional editorial graphics, competition-grade presentation standards, and contemporary architectural visualization aesthetics inspired by world-class design boards; enhance the final image with sharp details, polished composition, elegant color grading, and museum-quality graphic refinement to achieve a clean, premium, highly sophisticated architectural analysis diagram."
    };

    /// <summary>
    /// Maps each design-exploration mode to its prompt. All three start with the same
    /// design-intention paragraph as the render prompt above, then differ in scope: the first
    /// explores building form and facade, the facade finder redesigns only the facade inside a
    /// selected region, and the detail entry refines only local details there while keeping the
    /// facade concept. Each asks for one design per image, not a grid or collage. The shared
    /// paragraph is copied text, so a change to it must be made in all four places.
    /// </summary>
    public static readonly Dictionary<string, string> StudioPrompts = new()
    {
        ["Heatherwick"] =
            "Develop architecture informed by Thomas Heatherwick and Humanise: emotional engagement, a " +
            "welcoming public experience, contextual character, tactile material richness, meaningful " +
            "depth and shadow, and interest at building, street and close-up distances. Prioritize the " +
            "pedestrian encounter around two metres. Consider durable, repairable assemblies and long-term " +
            "adaptability. Avoid monotonous repetition, arbitrary decoration and copying a signature project. " +
            "These are design intentions, not proof of wellbeing, sustainability or engineering performance. " +
            "Explore the selected building form and facade only, maintaining its site relationship, camera, " +
            "background, rendering style, lighting and colours. Make one coherent design per image, never a grid or collage.",
        ["Heatherwick Facade Finder"] =
            "Develop architecture informed by Thomas Heatherwick and Humanise: emotional engagement, a " +
            "welcoming public experience, contextual character, tactile material richness, meaningful " +
            "depth and shadow, and interest at building, street and close-up distances. Prioritize the " +
            "pedestrian encounter around two metres. Consider durable, repairable assemblies and long-term " +
            "adaptability. Avoid monotonous repetition, arbitrary decoration and copying a signature project. " +
            "These are design intentions, not proof of wellbeing, sustainability or engineering performance. " +
            "Redesign only the facade within the selected region. Keep building massing, floor plates, roof " +
            "profile, openings, entrances and camera fixed. Explore relief, layered depth, rhythmic variation " +
            "and crafted material assemblies with plausible joints and shading. Preserve background and " +
            "presentation. Produce one cohesive facade proposal per image, never multiple panels or a contact sheet.",
        ["Heatherwick Detail Fine Tuning"] =
            "Develop architecture informed by Thomas Heatherwick and Humanise: emotional engagement, a " +
            "welcoming public experience, contextual character, tactile material richness, meaningful depth " +
            "and shadow, and interest at building, street and close-up distances. Prioritize the pedestrian " +
            "encounter around two metres. Consider durable, repairable assemblies and long-term adaptability. " +
            "Avoid monotonous repetition, arbitrary decoration and copying a signature project. " +
            "These are design intentions, not proof of wellbeing, sustainability or engineering performance. " +
            "Refine only local facade details within the selected region: reveals, joints, edges, module " +
            "transitions, tactile textures, connections and shadow depth. Keep the existing facade concept, " +
            "structural rhythm, opening layout, overall massing, silhouette, camera, lighting and background " +
            "unchanged. Use restrained, plausible and maintainable details. Produce one detail refinement per image, never a collage."
    };
}
