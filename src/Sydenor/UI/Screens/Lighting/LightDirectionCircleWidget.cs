/*
 * Converts a light direction (height and azimuth in degrees) into a point inside a circular UI
 * element, and converts pointer positions on that circle back into a direction. UpdatePoint places
 * the indicator, rotating everything by the compass azimuth so north on screen follows the compass
 * hand. OnLightDragged runs the inverse mapping and only raises OnLightDirectionChanged, so the
 * indicator moves only once the caller passes values back through SetValuesWithoutNotify or the
 * properties. NorthAzimuth and RouteCameraAzimuth are called directly by UpdatePoint, so they need
 * to be assigned before the first geometry change or SetValuesWithoutNotify call.
 */
using System;
using Sydenor.UI.Elements.Utils;
using Sydenor.UI.Screens.Common.AdminPanel;
using UnityEngine;
using UnityEngine.UIElements;




namespace Sydenor.UI.Screens.Lighting
{
  /// <summary>
  /// LightDirectionCircleWidget is a class designed to create a round widget with dragable point and compass.
  ///
  /// Usage:
  /// Use SetValuesWithoutNotify to update the view from the upper layer without raising OnLightDirectionChanged.
  /// Subscribe to OnLightDirectionChanged to know when the user changes the light direction:
  /// the handler receives the new light height and light azimuth, both in degrees.
  ///
  /// Code behind the scene:
  ///  Dragging the light indicator over the light circle changes the light direction.
  ///  The distance from the centre gives the height, the angle (relative to north) gives the azimuth.
  /// </summary>
  public class LightDirectionCircleWidget : TemplateManagementScript
  {
    private readonly VisualElement lightMapCircle;
    private readonly VisualElement lightMapIndicator;
    private readonly VisualElement compassHand;

    private float lightHeight;
    private float lightAzimuth;
    private float debugAzimuth;

    private readonly VisualElement gpsDirectionArrow;
    private readonly VisualElement unityDirectionArrow;
    private readonly VisualElement unityCameraBearing;

    private bool showDebugArrows;

    public Func<float> NorthAzimuth { get; set; }
    public Func<float> GpsDirection { get; set; }
    public Func<float> UnityDirection { get; set; }
    public Func<float> RouteCameraAzimuth { get; set; }

    
    public event Action<float, float> OnLightDirectionChanged;


    /// <summary>
    /// These setters raise the event but do not call UpdatePoint, so the indicator keeps its old
    /// position.
    /// </summary>
    public float LightHeight { get => lightHeight; set { lightHeight = value; OnLightDirectionChanged?.Invoke(lightHeight, lightAzimuth); } }
    public float LightAzimuth { get => lightAzimuth; set { lightAzimuth = value; OnLightDirectionChanged?.Invoke(lightHeight, lightAzimuth); } }
    
    /// <summary>
    /// Starts at 1 so that positions before the first layout pass collapse to the circle's centre
    /// instead of using a zero radius.
    /// </summary>
    private float lightMapCircleRadius = 1;

    public LightDirectionCircleWidget(VisualElement root) : base(root)
    {
      // The radius is only known after layout, so it is read on each geometry change.
      root.RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);

      lightMapCircle = root.Q("LightMapCircle");
      lightMapIndicator = root.Q("MapLight");
      compassHand = root.Q("DirectionHint");

      gpsDirectionArrow = root.Q("GpsDirectionArrow");
      unityDirectionArrow = root.Q("UnityDirectionArrow");
      unityCameraBearing = root.Q("UnityCameraBearing");


      // Both press and drag use the same handler, so a single click moves the light to the
      // pointer's position.
      lightMapCircle.AddManipulator(new BaseCapturingPointerManipulator(MouseButton.LeftMouse)
      {
        OnDown = OnLightDragged,
        OnDrag = (pos, _) => OnLightDragged(pos),
      });
    }

    public void UpdateDebugView()
    {
      // UpdatePoint is run again so the debug arrows get their rotations as soon as the mode is
      // switched on.
      Root.SetClass("debug", AdminPanel.IsCompassDebugModeEnabled);
      UpdatePoint();
    }

    public void SetValuesWithoutNotify(float height, float azimuth)
    {
      lightHeight = height;
      lightAzimuth = azimuth;
      
      UpdatePoint();
    }

    private void UpdatePoint()
    {
      float northDirection = RouteCameraAzimuth();
      float compassAzimuth = NorthAzimuth();
      
      // Negated so the hand turns against the device heading and keeps pointing north.
      compassHand.style.rotate = new Rotate(new Angle(-compassAzimuth));

      if (AdminPanel.IsCompassDebugModeEnabled)
      {
        gpsDirectionArrow.style.rotate = new Rotate(new Angle(compassAzimuth - GpsDirection()));
        unityDirectionArrow.style.rotate = new Rotate(new Angle(compassAzimuth - UnityDirection()));
        unityCameraBearing.style.rotate = new Rotate(new Angle(-northDirection));
      }

      // Example: light azimuth 90 and compass azimuth 30 give 60 degrees clockwise from screen-up,
      // so x = sin 60 ≈ 0.87 and y = -cos 60 = -0.5, which is up because UI y grows downward.
      float normalizedCompassAzimuth = lightAzimuth - compassAzimuth;
      float lightPosXInCircle = Mathf.Sin(normalizedCompassAzimuth * Mathf.Deg2Rad);
      float lightPosYInCircle = -Mathf.Cos(normalizedCompassAzimuth * Mathf.Deg2Rad);
      // Height 90 maps to 0 (the centre), 45 to half the radius and 0 to the rim; InverseLerp
      // clamps, so heights outside 0 to 90 stay on or inside the circle.
      float lightHeightInverted = Mathf.InverseLerp(90, 0, lightHeight) * lightMapCircleRadius;

      lightPosXInCircle = lightMapCircle.worldBound.width / 2 + lightHeightInverted * lightPosXInCircle;
      lightPosYInCircle = lightMapCircle.worldBound.height / 2 + lightHeightInverted * lightPosYInCircle;

      lightMapIndicator.style.left = lightPosXInCircle;
      lightMapIndicator.style.top = lightPosYInCircle;
    }

    private void OnGeometryChanged(GeometryChangedEvent evt)
    {
      lightMapCircleRadius = lightMapCircle.worldBound.width / 2;
      UpdatePoint();
    }

    private void OnLightDragged(Vector2 localPosition)
    {
      // Half the size is the circle's centre in local coordinates.
      Vector2 size = lightMapCircle.worldBound.size / 2;
      Vector2 posInsideCircle = localPosition - size;
      // Distances at or beyond the radius clamp to height 0, and the centre gives 90.
      float newLightHeight = Mathf.InverseLerp(lightMapCircleRadius, 0, posInsideCircle.magnitude) * 90;
      // Atan2(x, -y) measures the angle clockwise from screen-up, undoing the sin/-cos mapping in
      // UpdatePoint; adding the compass azimuth converts it back to a world azimuth.
      float newLightAzimuth = Mathf.Atan2(posInsideCircle.x, -posInsideCircle.y) * Mathf.Rad2Deg + NorthAzimuth();
      // Wraps into 0 to 360; for example -30 becomes 330.
      newLightAzimuth = (newLightAzimuth + 360) % 360;

      OnLightDirectionChanged?.Invoke(newLightHeight, newLightAzimuth);
    }
  }
}
