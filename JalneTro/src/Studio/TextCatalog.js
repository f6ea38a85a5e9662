// Text overlay catalogue, read by WidgetView (styles, fonts, colors, animations) and by
// JalneTro.Rendering's TextAnimation (animations). Style patches use TextOverlay's camelCase
// names. Only Inter ships with the app, so it is the one font offered.
window.JalneTroTextCatalog = {
  "styles": [
    ["Classic", {}],
    ["Outline", { "stroke": 0.06, "strokeColor": "#000000" }],
    ["Shadow", { "shadow": true }],
    ["Glow", { "glow": true }],
    ["Boxed", { "background": true, "backgroundColor": "#000000", "backgroundRadius": 0.25 }],
    ["Highlight", { "background": true, "backgroundColor": "#F5C542", "backgroundOpacity": 1, "color": "#000000" }],
    ["Gradient", { "gradientColor": "#79AAFA" }],
    ["Black", { "color": "#000000", "fontWeight": 400 }]
  ],
  "fonts": [
    ["Inter", "Inter"]
  ],
  "colors": [
    "#FFFFFF", "#000000", "#F5C542", "#F28C45", "#F06060", "#E85D9E", "#9B7BF5",
    "#5B8FF9", "#79AAFA", "#36C98F", "#2FA86B", "#B2BAC6", "#5A6B80", "#1A293C"
  ],
  "animations": {
    "in": [["none", "None"], ["fade", "Fade in"], ["slide-up", "Slide up"], ["slide-down", "Slide down"]],
    "out": [["none", "None"], ["fade", "Fade out"], ["slide-up", "Slide up"], ["slide-down", "Slide down"]],
    "loop": [["none", "None"], ["pulse", "Pulse"]]
  }
};
