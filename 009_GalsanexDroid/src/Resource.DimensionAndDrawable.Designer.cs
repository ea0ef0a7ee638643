#pragma warning disable 1591

namespace Galsanex.Droid {
	
	public partial class Resource {
		
		public partial class Dimension {
			
			static Dimension() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Dimension() {
			}
		}
		
		public class Drawable {
			
			public const int abc_ab_share_pack_mtrl_alpha = 2131165190;
			
			public const int abc_action_bar_item_background_material = 2131165191;
			
			public const int abc_btn_borderless_material = 2131165192;
			
			public const int abc_btn_check_material = 2131165193;
			
			public const int abc_btn_check_material_anim = 2131165194;
			
			public const int abc_btn_check_to_on_mtrl_000 = 2131165195;
			
			public const int abc_btn_check_to_on_mtrl_015 = 2131165196;
			
			public const int abc_btn_colored_material = 2131165197;
			
			public const int abc_btn_default_mtrl_shape = 2131165198;
			
			public const int abc_btn_radio_material = 2131165199;
			
			public const int abc_btn_radio_material_anim = 2131165200;
			
			public const int abc_btn_radio_to_on_mtrl_000 = 2131165201;
			
			public const int abc_btn_radio_to_on_mtrl_015 = 2131165202;
			
			public const int abc_btn_switch_to_on_mtrl_00001 = 2131165203;
			
			public const int abc_btn_switch_to_on_mtrl_00012 = 2131165204;
			
			public const int abc_cab_background_internal_bg = 2131165205;
			
			public const int abc_cab_background_top_material = 2131165206;
			
			public const int abc_cab_background_top_mtrl_alpha = 2131165207;
			
			public const int abc_control_background_material = 2131165208;
			
			public const int abc_dialog_material_background = 2131165209;
			
			public const int abc_edit_text_material = 2131165210;
			
			public const int abc_ic_ab_back_material = 2131165211;
			
			public const int abc_ic_arrow_drop_right_black_24dp = 2131165212;
			
			public const int abc_ic_clear_material = 2131165213;
			
			public const int abc_ic_commit_search_api_mtrl_alpha = 2131165214;
			
			public const int abc_ic_go_search_api_material = 2131165215;
			
			public const int abc_ic_menu_copy_mtrl_am_alpha = 2131165216;
			
			public const int abc_ic_menu_cut_mtrl_alpha = 2131165217;
			
			public const int abc_ic_menu_overflow_material = 2131165218;
			
			public const int abc_ic_menu_paste_mtrl_am_alpha = 2131165219;
			
			public const int abc_ic_menu_selectall_mtrl_alpha = 2131165220;
			
			public const int abc_ic_menu_share_mtrl_alpha = 2131165221;
			
			public const int abc_ic_search_api_material = 2131165222;
			
			public const int abc_ic_voice_search_api_material = 2131165223;
			
			public const int abc_item_background_holo_dark = 2131165224;
			
			public const int abc_item_background_holo_light = 2131165225;
			
			public const int abc_list_divider_material = 2131165226;
			
			public const int abc_list_divider_mtrl_alpha = 2131165227;
			
			public const int abc_list_focused_holo = 2131165228;
			
			public const int abc_list_longpressed_holo = 2131165229;
			
			public const int abc_list_pressed_holo_dark = 2131165230;
			
			public const int abc_list_pressed_holo_light = 2131165231;
			
			public const int abc_list_selector_background_transition_holo_dark = 2131165232;
			
			public const int abc_list_selector_background_transition_holo_light = 2131165233;
			
			public const int abc_list_selector_disabled_holo_dark = 2131165234;
			
			public const int abc_list_selector_disabled_holo_light = 2131165235;
			
			public const int abc_list_selector_holo_dark = 2131165236;
			
			public const int abc_list_selector_holo_light = 2131165237;
			
			public const int abc_menu_hardkey_panel_mtrl_mult = 2131165238;
			
			public const int abc_popup_background_mtrl_mult = 2131165239;
			
			public const int abc_ratingbar_indicator_material = 2131165240;
			
			public const int abc_ratingbar_material = 2131165241;
			
			public const int abc_ratingbar_small_material = 2131165242;
			
			public const int abc_scrubber_control_off_mtrl_alpha = 2131165243;
			
			public const int abc_scrubber_control_to_pressed_mtrl_000 = 2131165244;
			
			public const int abc_scrubber_control_to_pressed_mtrl_005 = 2131165245;
			
			public const int abc_scrubber_primary_mtrl_alpha = 2131165246;
			
			public const int abc_scrubber_track_mtrl_alpha = 2131165247;
			
			public const int abc_seekbar_thumb_material = 2131165248;
			
			public const int abc_seekbar_tick_mark_material = 2131165249;
			
			public const int abc_seekbar_track_material = 2131165250;
			
			public const int abc_spinner_mtrl_am_alpha = 2131165251;
			
			public const int abc_spinner_textfield_background_material = 2131165252;
			
			public const int abc_star_black_48dp = 2131165253;
			
			public const int abc_star_half_black_48dp = 2131165254;
			
			public const int abc_switch_thumb_material = 2131165255;
			
			public const int abc_switch_track_mtrl_alpha = 2131165256;
			
			public const int abc_tab_indicator_material = 2131165257;
			
			public const int abc_tab_indicator_mtrl_alpha = 2131165258;
			
			public const int abc_text_cursor_material = 2131165259;
			
			public const int abc_text_select_handle_left_mtrl = 2131165260;
			
			public const int abc_text_select_handle_middle_mtrl = 2131165261;
			
			public const int abc_text_select_handle_right_mtrl = 2131165262;
			
			public const int abc_textfield_activated_mtrl_alpha = 2131165263;
			
			public const int abc_textfield_default_mtrl_alpha = 2131165264;
			
			public const int abc_textfield_search_activated_mtrl_alpha = 2131165265;
			
			public const int abc_textfield_search_default_mtrl_alpha = 2131165266;
			
			public const int abc_textfield_search_material = 2131165267;
			
			public const int abc_vector_test = 2131165268;
			
			public const int amu_bubble_mask = 2131165269;
			
			public const int amu_bubble_shadow = 2131165270;
			
			public const int avd_hide_password = 2131165271;
			
			public const int avd_show_password = 2131165272;
			
			public const int btn_checkbox_checked_mtrl = 2131165273;
			
			public const int btn_checkbox_checked_to_unchecked_mtrl_animation = 2131165274;
			
			public const int btn_checkbox_unchecked_mtrl = 2131165275;
			
			public const int btn_checkbox_unchecked_to_checked_mtrl_animation = 2131165276;
			
			public const int btn_radio_off_mtrl = 2131165277;
			
			public const int btn_radio_off_to_on_mtrl_animation = 2131165278;
			
			public const int btn_radio_on_mtrl = 2131165279;
			
			public const int btn_radio_on_to_off_mtrl_animation = 2131165280;
			
			public const int common_full_open_on_phone = 2131165281;
			
			public const int common_google_signin_btn_icon_dark = 2131165282;
			
			public const int common_google_signin_btn_icon_dark_focused = 2131165283;
			
			public const int common_google_signin_btn_icon_dark_normal = 2131165284;
			
			public const int common_google_signin_btn_icon_dark_normal_background = 2131165285;
			
			public const int common_google_signin_btn_icon_disabled = 2131165286;
			
			public const int common_google_signin_btn_icon_light = 2131165287;
			
			public const int common_google_signin_btn_icon_light_focused = 2131165288;
			
			public const int common_google_signin_btn_icon_light_normal = 2131165289;
			
			public const int common_google_signin_btn_icon_light_normal_background = 2131165290;
			
			public const int common_google_signin_btn_text_dark = 2131165291;
			
			public const int common_google_signin_btn_text_dark_focused = 2131165292;
			
			public const int common_google_signin_btn_text_dark_normal = 2131165293;
			
			public const int common_google_signin_btn_text_dark_normal_background = 2131165294;
			
			public const int common_google_signin_btn_text_disabled = 2131165295;
			
			public const int common_google_signin_btn_text_light = 2131165296;
			
			public const int common_google_signin_btn_text_light_focused = 2131165297;
			
			public const int common_google_signin_btn_text_light_normal = 2131165298;
			
			public const int common_google_signin_btn_text_light_normal_background = 2131165299;
			
			public const int design_fab_background = 2131165300;
			
			public const int design_ic_visibility = 2131165301;
			
			public const int design_ic_visibility_off = 2131165302;
			
			public const int design_password_eye = 2131165303;
			
			public const int design_snackbar_background = 2131165304;
			
			public const int edit_text_cursor = 2131165305;
			
			public const int googleg_disabled_color_18 = 2131165306;
			
			public const int googleg_standard_color_18 = 2131165307;

			public const int ic_alert = 2131165308;
			
			public const int ic_appicon_bore = 2131165309;
			
			public const int ic_appicon_geode = 2131165310;
			
			public const int ic_appicon_offlinebasemap = 2131165311;
			
			public const int ic_arrow_down_24dp = 2131165312;
			
			public const int ic_clock_black_24dp = 2131165313;
			
			public const int ic_keyboard_black_24dp = 2131165314;
			
			public const int ic_launcher_background = 2131165315;
			
			public const int ic_launcher_foreground = 2131165316;
			
			public const int ic_m3_chip_check = 2131165317;
			
			public const int ic_m3_chip_checked_circle = 2131165318;
			
			public const int ic_m3_chip_close = 2131165319;
			
			public const int ic_marker = 2131165320;
			
			public const int ic_marker_my_location = 2131165321;
			
			public const int ic_marker_outline = 2131165322;
			
			public const int ic_marker_selected = 2131165323;
			
			public const int ic_mtrl_checked_circle = 2131165324;
			
			public const int ic_mtrl_chip_checked_black = 2131165325;
			
			public const int ic_mtrl_chip_checked_circle = 2131165326;
			
			public const int ic_mtrl_chip_close_circle = 2131165327;
			
			public const int ic_notification_location_foreground = 2131165328;
			
			public const int ic_search = 2131165329;
			
			public const int image_error = 2131165330;
			
			public const int image_placeholder = 2131165331;
			
			public const int m3_appbar_background = 2131165332;
			
			public const int m3_popupmenu_background_overlay = 2131165333;
			
			public const int m3_radiobutton_ripple = 2131165334;
			
			public const int m3_selection_control_ripple = 2131165335;
			
			public const int m3_tabs_background = 2131165336;
			
			public const int m3_tabs_line_indicator = 2131165337;
			
			public const int m3_tabs_rounded_line_indicator = 2131165338;
			
			public const int m3_tabs_transparent_background = 2131165339;
			
			public const int material_cursor_drawable = 2131165340;
			
			public const int material_ic_calendar_black_24dp = 2131165341;
			
			public const int material_ic_clear_black_24dp = 2131165342;
			
			public const int material_ic_edit_black_24dp = 2131165343;
			
			public const int material_ic_keyboard_arrow_left_black_24dp = 2131165344;
			
			public const int material_ic_keyboard_arrow_next_black_24dp = 2131165345;
			
			public const int material_ic_keyboard_arrow_previous_black_24dp = 2131165346;
			
			public const int material_ic_keyboard_arrow_right_black_24dp = 2131165347;
			
			public const int material_ic_menu_arrow_down_black_24dp = 2131165348;
			
			public const int material_ic_menu_arrow_up_black_24dp = 2131165349;
			
			public const int MaterialActivityIndicatorBackground = 2131165350;
			
			public const int MaterialProgressBar = 2131165351;
			
			public const int mtrl_dialog_background = 2131165352;
			
			public const int mtrl_dropdown_arrow = 2131165353;
			
			public const int mtrl_ic_arrow_drop_down = 2131165354;
			
			public const int mtrl_ic_arrow_drop_up = 2131165355;
			
			public const int mtrl_ic_cancel = 2131165356;
			
			public const int mtrl_ic_error = 2131165357;
			
			public const int mtrl_navigation_bar_item_background = 2131165358;
			
			public const int mtrl_popupmenu_background = 2131165359;
			
			public const int mtrl_popupmenu_background_overlay = 2131165360;
			
			public const int mtrl_tabs_default_indicator = 2131165361;
			
			public const int navigation_empty_icon = 2131165362;
			
			public const int notification_action_background = 2131165363;
			
			public const int notification_bg = 2131165364;
			
			public const int notification_bg_low = 2131165365;
			
			public const int notification_bg_low_normal = 2131165366;
			
			public const int notification_bg_low_pressed = 2131165367;
			
			public const int notification_bg_normal = 2131165368;
			
			public const int notification_bg_normal_pressed = 2131165369;
			
			public const int notification_icon_background = 2131165370;
			
			public const int notification_template_icon_bg = 2131165371;
			
			public const int notification_template_icon_low_bg = 2131165372;
			
			public const int notification_tile_bg = 2131165373;
			
			public const int notify_panel_notification_icon_bg = 2131165374;
			
			public const int preference_list_divider_material = 2131165375;
			
			public const int splash_screen = 2131165376;
			
			public const int splash_text = 2131165377;
			
			public const int test_custom_background = 2131165378;
			
			public const int test_level_drawable = 2131165379;
			
			public const int tooltip_frame_dark = 2131165380;
			
			public const int tooltip_frame_light = 2131165381;
			
			public const int validation_error_border = 2131165382;
			
			static Drawable() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Drawable() {
			}
		}
	}
}
#pragma warning restore 1591
